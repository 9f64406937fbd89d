using System.Security.Cryptography;
using CyreLor.Core.Api;

namespace CyreLor.Core.Dcv;

/// <summary>
/// Tính giá trị xác thực tên miền từ CSR theo công thức băm CSR của Sectigo/Comodo:
/// tệp <c>.well-known/pki-validation/&lt;MD5&gt;.txt</c> chứa SHA-256, "sectigo.com" và mã duy nhất của đơn;
/// CNAME <c>_&lt;md5&gt;.&lt;tên miền&gt;</c> trỏ tới <c>&lt;sha256 chia đôi&gt;.[mã].sectigo.com</c>.
/// </summary>
public static class DcvCalculator
{
    /// <summary>Kết quả đối chiếu một giá trị xác thực với thực tế (DNS/tệp HTTP).</summary>
    public sealed record KetQuaDoiChieu(string Domain, string PhuongThuc, bool Khop, string ChiTiet);

    /// <summary>
    /// Matched as case-insensitive substrings, so any brand or product name that merely contains
    /// one of these counts.
    /// </summary>
    private static readonly string[] HoTroCongThuc = { "sectigo", "comodo", "positivessl", "essentialssl", "instantssl", "usertrust" };

    /// <summary>
    /// Only a leading "*." after trimming marks a wildcard. Null entries count as empty.
    /// </summary>
    public static bool IsWildcard(IEnumerable<string> names) => names.Any(n => (n ?? "").Trim().StartsWith("*."));

    /// <summary>Các cách xác thực được phép, DNS đứng đầu; wildcard chỉ có DNS và email.</summary>
    public static List<string> MethodsFor(IEnumerable<string> names) =>
        IsWildcard(names) ? new List<string> { "dns", "email" } : new List<string> { "dns", "http", "https", "email" };

    /// <summary>Thương hiệu/sản phẩm dùng công thức băm CSR (Sectigo và các dòng của nó).</summary>
    public static bool SupportsFormula(string brandOrProduct) =>
        HoTroCongThuc.Any(b => (brandOrProduct ?? "").IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Tên miền gốc để truy cập/kiểm tra: bỏ tiền tố "*.".</summary>
    public static string Root(string name)
    {
        // The trailing dot is removed before the "*." prefix is checked.
        var n = (name ?? "").Trim().TrimEnd('.');
        return n.StartsWith("*.") ? n.Substring(2) : n;
    }

    /// <summary>Năm hộp thư quản trị chuẩn nhận thư xác thực.</summary>
    public static List<string> EmailXacThuc(string domain) =>
        new[] { "admin", "administrator", "hostmaster", "postmaster", "webmaster" }.Select(m => m + "@" + Root(domain)).ToList();

    /// <summary>DER của một khối PEM (CSR hoặc chứng chỉ).</summary>
    public static byte[] DerOf(string pem) =>
        Convert.FromBase64String(string.Concat((pem ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----"))));

    /// <summary>
    /// Builds one challenge per distinct non-blank name. The hashes cover the DER bytes of the CSR,
    /// not its PEM text. Methods other than http, https, dns and cname yield no entries, so the
    /// list can be empty.
    /// </summary>
    public static List<DcvChallenge> Build(string csrPem, List<string> names, string method, string uniqueCode)
    {
        // Lines starting with "-----" are dropped and the rest are joined. Invalid Base64 throws
        // FormatException.
        var der = DerOf(csrPem);
        if (der.Length == 0) throw new ArgumentException("CSR rỗng.", nameof(csrPem));
        string md5, sha;
        // Convert.ToHexString gives uppercase hex. The file name keeps it uppercase; the DNS label
        // lowercases it.
        using (var h = MD5.Create()) md5 = Convert.ToHexString(h.ComputeHash(der));
        sha = Convert.ToHexString(SHA256.HashData(der));
        var m = (method ?? "").Trim().ToLowerInvariant();
        var unique = (uniqueCode ?? "").Trim();
        var list = new List<DcvChallenge>();
        // Names that differ only in case collapse to the first spelling.
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var root = Root(name);
            // Wildcard names under http or https fall through to the CNAME branch.
            if (m is "http" or "https" && !name.StartsWith("*."))
                list.Add(new DcvChallenge
                {
                    Domain = name, Method = m, FileName = md5 + ".txt",
                    FileContent = sha + "\nsectigo.com" + (unique.Length > 0 ? "\n" + unique : ""),
                    Link = $"{m}://{root}/.well-known/pki-validation/{md5}.txt",
                });
            else if (m is "dns" or "cname" or "http" or "https")
            {
                // The 64-character SHA-256 hex is split into two 32-character labels, keeping each
                // under the 63-character DNS label limit. The unique code, if present, becomes an
                // extra label before the suffix.
                var c = new DcvChallenge
                {
                    Domain = name, Method = "dns", DnsType = "CNAME", DnsName = $"_{md5.ToLowerInvariant()}.{root}",
                    DnsValue = $"{sha.Substring(0, 32)}.{sha.Substring(32)}".ToLowerInvariant() + (unique.Length > 0 ? "." + unique : "") + ".sectigo.com",
                };
                // DnsRecord is built from the final name, type and value, so it must be set after
                // them.
                c.DnsRecord = $"{c.DnsName} {c.DnsType} {c.DnsValue}";
                list.Add(c);
            }
        }
        return list;
    }
}
