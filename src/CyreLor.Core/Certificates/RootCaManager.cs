using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreLor.Core.Certificates;

/// <summary>Cặp root mới của Sectigo và root cũ ký chéo cho nó (thiết bị cũ chỉ tin root cũ).</summary>
public sealed record LegacyPair(string NewCn, string OldCn);

/// <summary>
/// Quản lý chứng chỉ CA trong kho MÁY (LocalMachine: Root, CertificateAuthority, Disallowed):
/// liệt kê, nhập, tải về, tắt/bật root, phân tích chuỗi và ép chuỗi ký chéo cũ.
/// </summary>
public static class RootCaManager
{
    /// <summary>
    /// Each pair is matched by exact CN text. CheckLegacyChain reports a pair only when NewCn
    /// appears as a self-signed element of the built chain.
    /// </summary>
    public static readonly LegacyPair[] LegacyPairs =
    [
        new("Sectigo Public Server Authentication Root R46", "USERTrust RSA Certification Authority"),
        new("Sectigo Public Server Authentication Root E46", "USERTrust ECC Certification Authority"),
    ];

    /// <summary>
    /// Each URL here is also the lookup key in KnownSha256. An entry without a matching hash there
    /// can never be installed as a trusted root by DownloadAndImportAsync.
    /// </summary>
    public static readonly (string Name, string Url)[] KnownDownloads =
    [
        ("USERTrust RSA Certification Authority", "http://crt.usertrust.com/USERTrustRSACertificationAuthority.crt"),
        ("USERTrust ECC Certification Authority", "http://crt.usertrust.com/USERTrustECCCertificationAuthority.crt"),
        ("AAA Certificate Services", "http://crt.comodoca.com/AAACertificateServices.crt"),
        ("GlobalSign Root CA - R3", "https://secure.globalsign.com/cacert/root-r3.crt"),
        ("ISRG Root X1", "https://letsencrypt.org/certs/isrgrootx1.der"),
    ];

    /// <summary>SHA-256 của từng root trong <see cref="KnownDownloads"/>: tải qua http nên chỉ tin khi khớp.</summary>
    private static readonly Dictionary<string, string> KnownSha256 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["http://crt.usertrust.com/USERTrustRSACertificationAuthority.crt"] = "E793C9B02FD8AA13E21C31228ACCB08119643B749C898964B1746D46C3D4CBD2",
        ["http://crt.usertrust.com/USERTrustECCCertificationAuthority.crt"] = "4FF460D54B9C86DABFBCFC5712E0400D2BED3FBC4D4FBDAA86E06ADCD2A9AD7A",
        ["http://crt.comodoca.com/AAACertificateServices.crt"] = "D7A7A0FB5D7E2731D771E9484EBCDEF71D5F0C3E0A2948782BC83EE0EA699EF4",
        ["https://secure.globalsign.com/cacert/root-r3.crt"] = "CBB522D7B7F127AD6A0113865BDF1CD4102E7D0759AF635A7CF4720DC963C53B",
        ["https://letsencrypt.org/certs/isrgrootx1.der"] = "96BCEC06264976F37460779ACF28C5A7CFE8A3C0AAE11A8FFCEE05C0BDDF08C6",
    };

    /// <summary>Giá trị CN trong một tên phân biệt (không có CN thì trả nguyên chuỗi).</summary>
    public static string Cn(string dn)
    {
        // CN must open the string or follow a comma, so a value merely containing "CN=" is not
        // taken. Quotes are dropped, and the first match wins: "CN=\"A, B\", O=X" gives "A, B",
        // and "O=X, CN=Y" gives "Y".
        var m = Regex.Match(dn ?? "", @"(?:^|,)\s*CN=(""(?<q>[^""]*)""|(?<v>[^,]*))", RegexOptions.IgnoreCase);
        return m.Success ? (m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["v"].Value).Trim() : (dn ?? "").Trim();
    }

    /// <summary>Dựng chuỗi theo kho của máy (không kiểm thu hồi) và kể từng bậc từ lá tới gốc.</summary>
    public static ChainReport AnalyzeChain(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        // Revocation is not checked, so a machine without network access still builds a chain.
        // Revoked certificates are not reported.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        bool ok = chain.Build(cert);
        var steps = new List<ChainStep>();
        foreach (var e in chain.ChainElements)
        {
            var st = string.Join("; ", e.ChainElementStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0));
            steps.Add(new ChainStep(e.Certificate.Subject, e.Certificate.Issuer, e.Certificate.Thumbprint, e.Certificate.NotAfter, st.Length > 0 ? st : "OK"));
        }
        // The same status text can repeat in the overall status, so Distinct keeps one copy. If
        // Build fails with no text, a fixed message is added so an untrusted report always carries
        // a reason.
        var problems = chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        if (!ok && problems.Count == 0) problems.Add("Không dựng được chuỗi tới một root tin cậy.");
        // RootName is the top element the builder reached, which is not necessarily a trusted
        // root. It is "" when the chain is empty.
        return new ChainReport(ok, steps.Count > 0 ? Cn(steps[^1].Subject) : "", steps, problems);
    }

    /// <summary>Chứng chỉ trong kho Root (và kho trung gian khi <paramref name="includeIntermediate"/>) cùng kho Disallowed.</summary>
    public static List<CaEntry> List(bool includeIntermediate)
    {
        var list = new List<CaEntry>();
        var stores = new List<StoreName> { StoreName.Root, StoreName.Disallowed };
        // Inserting at index 1 keeps the order Root, CertificateAuthority, Disallowed in the
        // result.
        if (includeIntermediate) stores.Insert(1, StoreName.CertificateAuthority);
        foreach (var name in stores)
        {
            using var s = new X509Store(name, StoreLocation.LocalMachine);
            s.Open(OpenFlags.ReadOnly);
            foreach (var c in s.Certificates)
                list.Add(new CaEntry(c.Subject, c.Issuer, c.Thumbprint, c.NotAfter, name.ToString(), name == StoreName.Disallowed));
        }
        return list;
    }

    /// <summary>Tắt một root: chuyển từ kho Root sang Disallowed.</summary>
    public static (bool, string) Disallow(string thumb) => Chuyen(thumb, StoreName.Root, StoreName.Disallowed, "Đã tắt");

    /// <summary>Bật lại root đã tắt: chuyển từ Disallowed về kho Root.</summary>
    public static (bool, string) Allow(string thumb) => Chuyen(thumb, StoreName.Disallowed, StoreName.Root, "Đã bật lại");

    private static (bool, string) Chuyen(string thumb, StoreName tu, StoreName den, string viec)
    {
        try
        {
            using var a = new X509Store(tu, StoreLocation.LocalMachine);
            a.Open(OpenFlags.ReadWrite);
            // Spaces are removed so a thumbprint written in spaced groups still matches.
            var found = a.Certificates.Find(X509FindType.FindByThumbprint, thumb.Replace(" ", ""), false);
            if (found.Count == 0) return (false, $"Không thấy chứng chỉ {thumb} trong kho {tu}.");
            using var b = new X509Store(den, StoreLocation.LocalMachine);
            b.Open(OpenFlags.ReadWrite);
            // Each certificate is added to the target before it is removed from the source. A
            // failure between the two leaves it in both stores rather than in neither.
            foreach (var c in found) { b.Add(c); a.Remove(c); }
            var msg = $"{viec} \"{Cn(found[0].Subject)}\" ({found[0].Thumbprint}): {tu} → {den}.";
            AppLog.Info(msg, "rootca");
            return (true, msg);
        }
        catch (Exception ex) { return (false, $"Không chuyển được chứng chỉ {thumb}: {ex.Message}"); }
    }

    /// <summary>
    /// Nhập chứng chỉ CA (PEM nhiều khối, DER hoặc PKCS#7): chứng chỉ trung gian vào kho CertificateAuthority,
    /// root tự ký vào kho Root khi <paramref name="asRoot"/> (không thì bỏ qua, không tự tin một root lạ).
    /// </summary>
    public static (bool, string) Import(byte[] data, bool asRoot, string sourceLabel)
    {
        List<X509Certificate2> certs;
        try { certs = Doc(data); }
        catch (Exception ex) { return (false, $"{sourceLabel}: không đọc được chứng chỉ ({ex.Message})."); }
        if (certs.Count == 0) return (false, $"{sourceLabel}: không có chứng chỉ nào.");
        int root = 0, inter = 0, skip = 0;
        try
        {
            foreach (var c in certs)
            {
                // Self-signed is judged by Subject == Issuer string equality only; the signature
                // is not checked.
                bool selfSigned = c.Subject == c.Issuer;
                // A skipped root is only counted and is never written anywhere.
                if (selfSigned && !asRoot) { skip++; continue; }
                var name = selfSigned ? StoreName.Root : StoreName.CertificateAuthority;
                using var s = new X509Store(name, StoreLocation.LocalMachine);
                s.Open(OpenFlags.ReadWrite);
                // A certificate whose thumbprint is already in the store is not added again, but
                // it is still counted, so the message means "present in the store", not "newly
                // added".
                if (s.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count == 0) s.Add(c);
                if (selfSigned) root++; else inter++;
            }
        }
        catch (Exception ex) { return (false, $"{sourceLabel}: không ghi được vào kho máy ({ex.Message}). Cần quyền quản trị."); }
        var msg = $"{sourceLabel}: {inter} chứng chỉ trung gian, {root} root đã có trong kho máy" + (skip > 0 ? $", bỏ qua {skip} root tự ký." : ".");
        AppLog.Info(msg, "rootca");
        return (true, msg);
    }

    private static List<X509Certificate2> Doc(byte[] data)
    {
        // ASCII decoding is used only to look for the PEM header. Binary DER just becomes unused
        // text.
        var text = Encoding.ASCII.GetString(data);
        if (text.Contains("-----BEGIN CERTIFICATE-----")) return CertTools.ParseChain(text);
        // A single DER certificate is tried first. If that fails, a collection import (for example
        // PKCS#7) is tried, and its exceptions go up to Import.
        try { return new List<X509Certificate2> { new(data) }; }
        catch
        {
            var col = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
            col.Import(data);
            return col.Cast<X509Certificate2>().ToList();
        }
    }

    public static (bool, string) ImportFromFile(string path, bool trusted)
    {
        try { return Import(File.ReadAllBytes(path), trusted, Path.GetFileName(path)); }
        catch (Exception ex) { return (false, $"Không đọc được tệp {path}: {ex.Message}"); }
    }

    public static async Task<(bool, string)> DownloadAndImportAsync(string url, bool trustedRoot)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var data = await http.GetByteArrayAsync(url);
            // A trusted root must come from a known URL, parse to at least one certificate, and
            // every certificate's SHA-256 must equal the stored hex. Convert.ToHexString gives
            // uppercase and the comparison is ordinal, so stored hashes must be uppercase.
            if (trustedRoot && !(KnownSha256.TryGetValue(url, out var sha) && Doc(data) is { Count: > 0 } ds
                                 && ds.All(c => Convert.ToHexString(c.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)) == sha)))
                return (false, $"{url}: chứng chỉ tải về không khớp dấu vân tay SHA-256 đã biết — không cài vào kho Root.");
            // With trustedRoot false, Import skips any self-signed certificate in the download.
            return Import(data, trustedRoot, url);
        }
        catch (Exception ex) { return (false, $"Không tải được {url}: {ex.Message}"); }
    }

    /// <summary>Chuỗi có kết thúc ở root mới (R46/E46) mà thiết bị cũ không tin không.</summary>
    public static (bool IsLegacy, string NewRoot, string OldRoot, string Message) CheckLegacyChain(X509Certificate2 cert)
    {
        var rep = AnalyzeChain(cert);
        // Only a self-signed step counts. A cross-signed copy of the new root, whose issuer is the
        // old root, does not trigger the pair.
        var pair = LegacyPairs.FirstOrDefault(p => rep.Steps.Any(s => Cn(s.Subject) == p.NewCn && s.Subject == s.Issuer));
        if (pair is null) return (false, "", "", $"Chuỗi kết thúc ở \"{rep.RootName}\" — không cần chuỗi ký chéo cũ.");
        return (true, pair.NewCn, pair.OldCn,
            $"Chuỗi kết thúc ở root mới \"{pair.NewCn}\"; thiết bị cũ chỉ tin \"{pair.OldCn}\" qua bản ký chéo.");
    }

    /// <summary>
    /// Ép chuỗi ký chéo cũ: tắt root mới (Disallowed) để Windows dựng chuỗi về root cũ.
    /// <paramref name="trustSsldotcomFallback"/>: chuỗi SSL.com mà gốc chưa được tin thì thêm gốc đó vào kho Root.
    /// </summary>
    public static (bool, string) PreferLegacyChain(X509Certificate2 cert, bool trustSsldotcomFallback)
    {
        var (isLegacy, newRoot, oldRoot, msg) = CheckLegacyChain(cert);
        if (isLegacy)
        {
            var notes = new List<string>();
            bool ok = true;
            // The filter drops Disallowed entries, so only Root-store copies with the new root's
            // CN are disabled, every such copy.
            foreach (var e in List(false).Where(e => !e.Disallowed && Cn(e.Subject) == newRoot))
            {
                var (d, m) = Disallow(e.Thumbprint);
                ok &= d; notes.Add(m);
            }
            // The chain is rebuilt so the message shows where it ends after the change.
            var after = AnalyzeChain(cert);
            return (ok, $"{msg} {string.Join(" ", notes)} Chuỗi nay kết thúc ở \"{after.RootName}\".".Trim());
        }
        if (trustSsldotcomFallback)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // AllowUnknownCertificateAuthority lets the builder reach an untrusted top so that
            // certificate can be read and imported.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.Build(cert);
            var top = chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : null;
            // The top is imported only when it is self-signed, its CN has the prefix, and the
            // normal chain is still untrusted.
            if (top != null && top.Subject == top.Issuer && Cn(top.Subject).StartsWith("SSL.com", StringComparison.OrdinalIgnoreCase) && !AnalyzeChain(cert).Trusted)
                return Import(top.RawData, asRoot: true, sourceLabel: "Gốc SSL.com");
        }
        return (true, msg);
    }

    /// <summary>Chuỗi của chứng chỉ chưa tới root tin cậy mà root cần có nằm trong bộ root nhúng sẵn: cài root đó.</summary>
    public static (bool, string) EnsureBundledRoots(X509Certificate2 leaf)
    {
        var rep = AnalyzeChain(leaf);
        if (rep.Trusted) return (true, $"Chuỗi đã tin cậy, kết thúc ở \"{rep.RootName}\".");
        // In an untrusted chain, the last step's issuer names the missing root. The leaf's issuer
        // is used when there are no steps.
        var issuer = rep.Steps.Count > 0 ? rep.Steps[^1].Issuer : leaf.Issuer;
        using var root = BundledRoots.FindBySubject(issuer);
        if (root is null) return (false, $"Không có root nhúng sẵn cho \"{Cn(issuer)}\". {rep.Summary}");
        return Import(root.RawData, asRoot: true, sourceLabel: "Root nhúng sẵn " + Cn(root.Subject));
    }
}
