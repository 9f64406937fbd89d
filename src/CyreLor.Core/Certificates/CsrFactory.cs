/*
 * Generates an RSA key pair and a PEM certificate signing request with a subject name and a SAN
 * extension, and saves the private key as a PEM file in the keys directory. FindKeyForCertificate
 * and FindKeyFileForCertificate later scan those files, newest first, through KhopKhoa, which
 * matches keys by comparing SubjectPublicKeyInfo bytes. CleanupKeys deletes key files by age, and
 * Pem and SafeName produce the PEM text and the file names.
 */
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyreLor.Core.Certificates;

/// <summary>
/// KeyPem is the unencrypted PKCS#8 private key text, and KeyFile is the path it was written to.
/// </summary>
public sealed record CsrResult(string CommonName, string CsrPem, string KeyPem, string KeyFile);

/// <summary>Sinh CSR + khóa riêng bằng System.Security.Cryptography — không cần OpenSSL.</summary>
public static class CsrFactory
{
    public static CsrResult Create(string commonName, IEnumerable<string>? san = null, int keySize = 2048,
        string organization = "", string department = "", string city = "", string state = "",
        string country = "VN", string email = "")
    {
        if (string.IsNullOrWhiteSpace(commonName))
            throw new ArgumentException("Thiếu tên miền cho CSR", nameof(commonName));
        // The CN is trimmed and lowercased once, and that value is used in the DN, the SAN list
        // and the file name.
        commonName = commonName.Trim().ToLowerInvariant();
        // Sizes below 2048 are raised to 2048 without notice; larger sizes pass through unchanged.
        if (keySize < 2048) keySize = 2048;

        var dn = new X500DistinguishedNameBuilder();
        // Blank fields are left out of the DN, and the order of these calls sets the order of the
        // name parts.
        if (!string.IsNullOrWhiteSpace(country)) dn.AddCountryOrRegion(country.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(state)) dn.AddStateOrProvinceName(state.Trim());
        if (!string.IsNullOrWhiteSpace(city)) dn.AddLocalityName(city.Trim());
        if (!string.IsNullOrWhiteSpace(organization)) dn.AddOrganizationName(organization.Trim());
        if (!string.IsNullOrWhiteSpace(department)) dn.AddOrganizationalUnitName(department.Trim());
        dn.AddCommonName(commonName);

        using var rsa = new RSACryptoServiceProvider(keySize);   // Mono bỏ qua kích cỡ của RSA.Create(int) (luôn 1024 bit)
        var req = new CertificateRequest(dn.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // SAN: luôn gồm CN + danh sách SAN (bỏ trùng)
        var names = new List<string>();
        foreach (var n in (san ?? Array.Empty<string>()).Concat(new[] { commonName }))
        {
            var v = (n ?? "").Trim().ToLowerInvariant();
            if (v.Length > 0 && !names.Contains(v)) names.Add(v);
        }
        // This is always true, because the normalized CN is non-empty; as a result the email is
        // only added inside this block.
        if (names.Count > 0)
        {
            var sb = new SubjectAlternativeNameBuilder();
            foreach (var n in names) sb.AddDnsName(n);
            // Email cùng một phần mở rộng SAN: hai phần mở rộng cùng OID thì CreateSigningRequest từ chối.
            if (!string.IsNullOrWhiteSpace(email)) sb.AddEmailAddress(email);
            req.CertificateExtensions.Add(sb.Build(critical: false));
        }

        // Extensions must already be on the request here, because they are encoded into the signed
        // request at this point.
        var csrDer = req.CreateSigningRequest();
        var csrPem = Pem("CERTIFICATE REQUEST", csrDer);
        var keyPem = Pem("PRIVATE KEY", rsa.ExportPkcs8PrivateKey());

        AppPaths.EnsureDirectories();
        // The name is built as SafeName(CN)-<local yyyyMMddHHmmss>.key.pem. Two calls for the same
        // CN within one second write to the same path.
        var keyFile = Path.Combine(AppPaths.KeyDir, SafeName(commonName) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".key.pem");
        // The key is written as UTF-8 without a byte-order mark.
        File.WriteAllText(keyFile, keyPem, new UTF8Encoding(false));
        AppLog.Info($"Đã sinh CSR + khóa riêng {keySize} bit cho {commonName} ({names.Count} tên miền), khóa lưu tại {keyFile}", "csr");

        return new CsrResult(commonName, csrPem, keyPem, keyFile);
    }

    /// <summary>Dò khóa riêng còn trong kho khớp cert. Null = không tìm thấy.</summary>
    public static string? FindKeyForCertificate(string crtPem)
    {
        try
        {
            if (!Directory.Exists(AppPaths.KeyDir)) return null;
            // The most recently written key files are tried first, so the newest match wins.
            // Unreadable or non-matching files are skipped.
            foreach (var f in Directory.GetFiles(AppPaths.KeyDir, "*.key.pem").OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    var keyPem = File.ReadAllText(f);
                    if (KhopKhoa(crtPem, keyPem)) return keyPem;
                }
                catch { }
            }
        }
        catch (Exception ex) { AppLog.Error("Không dò được khóa riêng khớp chứng chỉ", ex, "csr"); }
        return null;
    }

    /// <summary>Đối chiếu public key trong cert xem có khớp private key không.</summary>
    public static bool KhopKhoa(string crtPem, string keyPem)
    {
        if (string.IsNullOrWhiteSpace(crtPem) || string.IsNullOrWhiteSpace(keyPem)) return false;
        try
        {
            using var cert = X509Certificate2.CreateFromPem(crtPem.AsSpan());
            byte[]? certSpki = LayKhoaCong(cert);
            if (certSpki is null) return false;

            // The key is imported as RSA first and then as ECDsa. A failed import is swallowed so
            // the other type can be tried, and only byte-identical SPKI counts as a match.
            try
            {
                using var keyRsa = RSA.Create();
                keyRsa.ImportFromPem(keyPem.AsSpan());
                if (keyRsa.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(certSpki)) return true;
            }
            catch { }
            try
            {
                using var keyEc = ECDsa.Create();
                keyEc.ImportFromPem(keyPem.AsSpan());
                if (keyEc.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(certSpki)) return true;
            }
            catch { }
        }
        catch (Exception ex) { AppLog.Debug("Không đối chiếu được khóa: " + ex.Message, "csr"); }
        return false;
    }

    /// <summary>
    /// Returns the RSA or ECDSA SPKI, or null for any other key type, which makes KhopKhoa return
    /// false.
    /// </summary>
    private static byte[]? LayKhoaCong(X509Certificate2 cert)
    {
        using RSA? certRsa = cert.GetRSAPublicKey();
        if (certRsa != null) return certRsa.ExportSubjectPublicKeyInfo();
        using ECDsa? certEc = cert.GetECDsaPublicKey();
        return certEc?.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Tìm file khóa (*.key.pem) trong Keys khớp chứng chỉ (tái dùng khóa khi cài lại).</summary>
    public static string? FindKeyFileForCertificate(string crtPem)
    {
        try
        {
            if (!Directory.Exists(AppPaths.KeyDir)) return null;
            // Same scan as FindKeyForCertificate, but it returns the file path, and every error is
            // swallowed without logging.
            foreach (var f in Directory.GetFiles(AppPaths.KeyDir, "*.key.pem").OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    var keyPem = File.ReadAllText(f);
                    if (KhopKhoa(crtPem, keyPem)) return f;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Dọn file khóa riêng quá <paramref name="keepDays"/> ngày (khóa cũ không nằm lại trên đĩa).</summary>
    public static void CleanupKeys(int keepDays)
    {
        try
        {
            // A keepDays of zero or less turns cleanup off.
            if (!Directory.Exists(AppPaths.KeyDir) || keepDays <= 0) return;
            // Uses local last-write times: with keepDays 30, files last written more than 30 days
            // ago are deleted. The first failed delete ends the loop and is logged.
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var f in Directory.GetFiles(AppPaths.KeyDir, "*.key.pem"))
            {
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
            }
        }
        catch (Exception ex) { AppLog.Error("Dọn khóa cũ thất bại", ex, "csr"); }
    }

    internal static string Pem(string label, byte[] der)
    {
        var b64 = Convert.ToBase64String(der);
        var sb = new StringBuilder();
        sb.Append("-----BEGIN ").Append(label).Append("-----\n");
        // Base64 is split into 64-character lines with LF endings, so 100 characters of base64
        // give lines of 64 and 36.
        for (int i = 0; i < b64.Length; i += 64) sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
        sb.Append("-----END ").Append(label).Append("-----\n");
        return sb.ToString();
    }

    private static string Escape(string s) => s.Replace(",", "\\,").Replace("=", "\\=").Trim();

    /// <summary>Giải tên miền thành tên file an toàn (* → wildcard).</summary>
    public static string SafeName(string domain)
    {
        // "*" is replaced before the invalid-character pass, so "*.a.com" becomes
        // "wildcard.a.com". Other characters the platform rejects in file names become '-'.
        var s = domain.Replace("*", "wildcard").Trim().ToLowerInvariant();
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        return s;
    }
}
