/*
 * Reads, summarizes, joins and installs X.509 certificates using the Windows LocalMachine stores.
 * ParseChain splits PEM text into certificates, and BuildPfx uses it to join a leaf, its private
 * key and intermediates into one password-protected PFX. InstallToMachineStore puts the leaf in My
 * and other non-self-signed members in CertificateAuthority, then saves a copy of the PFX under
 * the certificate folder. Lookups by thumbprint or host read LocalMachine\My, with host names
 * drawn from the subject's simple name and the SAN extension. In the summary methods, an
 * unreadable file or an unknown thumbprint yields a one-item list holding a "loi" message.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreLor.Core.Certificates;

public static class CertTools
{
    /// <summary>
    /// The lazy body keeps adjacent blocks as separate matches, and any label matches, including
    /// key blocks, so callers must filter by label.
    /// </summary>
    public static readonly Regex PemBlock = new(@"-----BEGIN [^-]+-----[\s\S]*?-----END [^-]+-----", RegexOptions.Compiled);

    /// <summary>Tách mọi khối PEM CERTIFICATE (kể cả từng intermediate) rồi nạp theo thứ tự xuất hiện.</summary>
    public static List<X509Certificate2> ParseChain(string pem)
    {
        var result = new List<X509Certificate2>();
        if (string.IsNullOrWhiteSpace(pem)) return result;
        foreach (Match m in PemBlock.Matches(pem))
        {
            // Keeps only blocks labelled as certificates, so private keys and certificate requests
            // in the same text are skipped.
            if (!m.Value.Contains("CERTIFICATE-----") || m.Value.Contains("CERTIFICATE REQUEST")) continue;
            // A block that fails to load is logged and dropped, so the result can be shorter than
            // the number of blocks while keeping text order.
            try { result.Add(X509Certificate2.CreateFromPem(m.Value.AsSpan())); }
            catch (Exception ex) { AppLog.Warn("Bỏ qua một khối chứng chỉ không đọc được: " + ex.Message, "cert"); }
        }
        return result;
    }

    /// <summary>Tóm tắt một chứng chỉ (subject, issuer, serial, hạn, tự ký, SHA-256).</summary>
    public static Dictionary<string, object?> TomTat(X509Certificate2 c) => new()
    {
        ["subject"] = c.GetNameInfo(X509NameType.SimpleName, false),
        ["issuer"] = c.GetNameInfo(X509NameType.SimpleName, true),
        ["serial"] = c.SerialNumber,
        ["not_after"] = c.NotAfter.ToString("yyyy-MM-dd"),
        ["self_signed"] = c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData),
        ["sha256"] = Convert.ToHexString(c.GetCertHash(HashAlgorithmName.SHA256)),
    };

    public static List<object> TomTatPem(string path)
    {
        var list = new List<object>();
        try
        {
            // Each certificate is disposed right after summarizing, since only its dictionary is
            // kept.
            foreach (var c in ParseChain(File.ReadAllText(path)))
                using (c) list.Add(TomTat(c));
        }
        catch (Exception ex) { list.Add(new Dictionary<string, object?> { ["loi"] = ex.Message }); }
        return list;
    }

    public static List<object> TomTatChuoiKho(string thumbprint)
    {
        var list = new List<object>();
        // Returns the one-item error list when the thumbprint is blank or not found.
        using var cert = FindInStore(thumbprint);
        if (cert == null) { list.Add(new Dictionary<string, object?> { ["loi"] = "Không thấy chứng chỉ " + thumbprint + " trong LocalMachine\\My" }); return list; }
        using var chain = new X509Chain();
        // No revocation lookups are made while building.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The result of Build is not checked, so an untrusted or partial chain is still listed,
        // leaf first.
        chain.Build(cert);
        foreach (var el in chain.ChainElements) list.Add(TomTat(el.Certificate));
        return list;
    }

    /// <summary>Ghép chứng chỉ, khóa riêng và chuỗi trung gian thành PFX.</summary>
    public static byte[] BuildPfx(string? crtPem, string? caPem, string? keyPem, string password)
    {
        // Both checks run before any parsing, so a missing part fails with a readable message.
        if (string.IsNullOrWhiteSpace(crtPem)) throw new InvalidOperationException("Đơn hàng chưa có chứng chỉ (crt).");
        if (string.IsNullOrWhiteSpace(keyPem)) throw new InvalidOperationException("Không có khóa riêng để ghép PFX.");
        using var leaf = X509Certificate2.CreateFromPem(crtPem.AsSpan(), keyPem.AsSpan());
        var col = new X509Certificate2Collection();
        // Round-trips the leaf through a PFX so the collection holds a copy that carries an
        // exportable key; the original leaf is disposed on return.
        col.Add(new X509Certificate2(leaf.Export(X509ContentType.Pfx, password), password,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet));
        // ParseChain returns an empty list for null or blank text, so the CA chain is optional.
        foreach (var ica in ParseChain(caPem!)) col.Add(ica);
        // One password protects the whole PFX, leaf and intermediates alike.
        return col.Export(X509ContentType.Pfx, password) ?? throw new InvalidOperationException("Không tạo được PFX.");
    }

    /// <summary>Cài PFX vào LocalMachine\My (leaf) + CertificateAuthority (chain). Cần Administrator.</summary>
    public static InstalledCert InstallToMachineStore(byte[] pfx, string password, string? friendlyName = null)
    {
        // PersistKeySet with MachineKeySet keeps the private key after this process ends; the leaf
        // is not disposed.
        var leaf = new X509Certificate2(pfx, password,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        // A friendly name that cannot be set is ignored, and installation goes on.
        if (!string.IsNullOrWhiteSpace(friendlyName)) { try { leaf.FriendlyName = friendlyName; } catch { } }
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(leaf);
            store.Close();
        }
        // Intermediate đi kèm PFX → vào CertificateAuthority (bỏ qua leaf và chứng chỉ tự ký).
        try
        {
            var coll = new X509Certificate2Collection();
            // The re-import includes the leaf again, which the thumbprint check below skips.
            coll.Import(pfx, password, X509KeyStorageFlags.MachineKeySet);
            using var ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            ca.Open(OpenFlags.ReadWrite);
            foreach (var ext in coll)
            {
                // Subject equal to Issuer is taken as a root and left out of the intermediate
                // store.
                if (ext.Thumbprint == leaf.Thumbprint || ext.Subject == ext.Issuer) continue;
                // Adds only thumbprints not already present, so repeated installs add no
                // duplicates.
                if (ca.Certificates.Find(X509FindType.FindByThumbprint, ext.Thumbprint, false).Count == 0) ca.Add(ext);
            }
            ca.Close();
        }
        catch (Exception ex) { AppLog.Warn("Không cài được chứng chỉ trung gian: " + ex.Message, "cert"); }
        AppPaths.EnsureDirectories();
        // The name is the main domain passed through SafeName, plus a local timestamp in
        // yyyyMMddHHmmss form.
        var fname = CsrFactory.SafeName(MainDomain(leaf)) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pfx";
        var path = Path.Combine(AppPaths.CertDir, fname);
        File.WriteAllBytes(path, pfx);
        var result = new InstalledCert(leaf.Thumbprint, leaf.Subject, leaf.NotAfter, path, DomainsOf(leaf));
        AppLog.Info($"Đã cài chứng chỉ {result.Subject} (hết hạn {result.NotAfter:dd/MM/yyyy}, vân tay {result.Thumbprint}) vào kho máy", "cert");
        return result;
    }

    public static X509Certificate2? FindInStore(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint)) return null;
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Spaces are stripped so spaced thumbprints still match; expired certificates are found
        // too, and the first match is returned for the caller to dispose.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", ""), false);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>Tìm chứng chỉ sẵn có cho <paramref name="domain"/>. Ưu tiên còn hạn lâu nhất.</summary>
    public static X509Certificate2? FindByDomain(string domain)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Expired certificates stay in the candidates; sorting by NotAfter picks the latest expiry
        // among matches.
        return store.Certificates.OfType<X509Certificate2>()
            .Where(c => DomainsOf(c).Any(d => DomainMatches(d, domain)))
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
    }

    public static List<string> DomainsOf(X509Certificate2 cert)
    {
        var list = new List<string>();
        var cn = cert.GetNameInfo(X509NameType.SimpleName, false);
        // The common name goes first, so MainDomain prefers it over SAN entries.
        if (!string.IsNullOrWhiteSpace(cn)) list.Add(cn.ToLowerInvariant());
        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue; // SAN
            foreach (var line in ext.Format(true).Split('\n'))
            {
                var t = line.Trim();
                var idx = t.IndexOf("DNS Name=", StringComparison.OrdinalIgnoreCase);
                // Formatted SAN text labels DNS entries differently across platforms, so both
                // spellings are tried.
                if (idx < 0) idx = t.IndexOf("DNS=", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                var value = t[(t.IndexOf('=') + 1)..].Trim().ToLowerInvariant();
                if (value.Length > 0 && !list.Contains(value)) list.Add(value);
            }
        }
        return list;
    }

    /// <summary>
    /// Falls back to the full subject distinguished name when no name was found.
    /// </summary>
    public static string MainDomain(X509Certificate2 cert) => DomainsOf(cert) is { Count: > 0 } d ? d[0] : cert.Subject;

    public static bool DomainMatches(string certDomain, string host)
    {
        certDomain = (certDomain ?? "").Trim().ToLowerInvariant();
        host = (host ?? "").Trim().ToLowerInvariant();
        if (certDomain.Length == 0 || host.Length == 0) return false;
        if (certDomain == host) return true;
        if (certDomain.StartsWith("*."))
        {
            var baseDomain = certDomain[2..];
            if (host == baseDomain) return false; // *.a.vn không gồm chính a.vn
            var dot = host.IndexOf('.');
            // A wildcard covers one label only: "*.a.vn" matches "x.a.vn" but not "y.x.a.vn",
            // whose rest after the first dot is "x.a.vn"; dot > 0 rejects hosts starting with a
            // dot.
            return dot > 0 && host[(dot + 1)..] == baseDomain;
        }
        return false;
    }

    public static string RandomPassword(int len = 24)
    {
        const string alphabet = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder();
        // One character per random byte, chosen by the byte's remainder over the alphabet length,
        // so len bytes give len characters.
        foreach (var b in RandomNumberGenerator.GetBytes(len)) sb.Append(alphabet[b % alphabet.Length]);
        return sb.ToString();
    }

    /// <summary>Xóa file pfx/pem/crt/cer/key cũ hơn <paramref name="keepDays"/> ngày (lọc theo LastWriteTime).</summary>
    public static void CleanupBackups(int keepDays)
    {
        try
        {
            // Zero or negative keepDays turns cleanup off.
            if (keepDays <= 0) return;
            // With keepDays 30, files last written more than 30 days before now are deleted.
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var dir in new[] { AppPaths.CertDir, AppPaths.BackupDir })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var pattern in new[] { "*.pfx", "*.pem", "*.crt", "*.cer", "*.key" })
                    foreach (var f in Directory.GetFiles(dir, pattern))
                        if (File.GetLastWriteTime(f) < cutoff)
                            try { File.Delete(f); } catch (Exception ex) { AppLog.Debug("Không xóa được " + Path.GetFileName(f) + ": " + ex.Message, "cert"); }
            }
        }
        catch (Exception ex) { AppLog.Error("Dọn pfx cũ thất bại", ex, "cert"); }
    }
}
