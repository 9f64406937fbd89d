/*
 * Gathers the diagnostic sections the user picked, each identified by a code from DanhSach and
 * built by its own collector. Every section is serialised to JSON and has the supplied secret
 * strings replaced by "***" before it is stored under its code. An unknown code yields nothing. A
 * section that throws is stored as {"loi": message} so the remaining sections are still collected.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CyreLor.Core.Apps;
using CyreLor.Core.Certificates;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Debug;

/// <summary>Một mục dữ liệu chẩn đoán người dùng chọn gửi kèm phiên hỗ trợ.</summary>
public sealed record MucThuThap(string Ma, string Ten, string MoTa);

/// <summary>Thu thập dữ liệu chẩn đoán trên máy (IIS, Apache, kho chứng chỉ, cổng, TLS, nhật ký), đã che mọi khóa bí mật.</summary>
public static class DebugCollector
{
    public static readonly IReadOnlyList<MucThuThap> DanhSach =
    [
        new("iis", "Cấu hình IIS", "Các site IIS phục vụ tên miền: binding, chứng chỉ đang gắn và chuỗi của nó, SSL binding của Windows (netsh)."),
        new("apache", "Cấu hình Apache", "Phiên bản, kết quả kiểm cấu hình và các VirtualHost khai chứng chỉ cho tên miền."),
        new("chungchi", "Chứng chỉ trong kho máy", "Chứng chỉ trong LocalMachine\\My khớp tên miền: chủ thể, bên cấp, hạn, SHA-256 và chuỗi."),
        new("cong", "Tiến trình giữ cổng 443/80", "Phần mềm nào đang nhận kết nối HTTPS/HTTP trên máy."),
        new("tls", "Kiểm TLS từ chính máy này", "Kết nối TLS tới từng tên miền (tối đa 5, bỏ wildcard) và chuỗi máy chủ gửi về."),
        new("nhatky", "Nhật ký agent", "200 dòng nhật ký gần nhất của SeldaDex Agent."),
    ];

    public static async Task<Dictionary<string, object>> ThuThapAsync(List<string> codes, List<string> domains, IisManager iis,
        IReadOnlyCollection<string> secrets)
    {
        var kq = new Dictionary<string, object>();
        // Distinct makes a code that is listed twice get collected only once.
        foreach (var ma in codes.Distinct())
        {
            object? v;
            try
            {
                // An unknown code maps to null and is skipped below.
                v = ma switch
                {
                    "iis" => iis.ChanDoan(domains),
                    "apache" => ApacheInstaller.ChanDoan(domains),
                    "chungchi" => ChungChi(domains),
                    "cong" => new[] { PortOwner.Summary(443), PortOwner.Summary(80) },
                    "tls" => await TlsAsync(domains),
                    "nhatky" => AppLog.Recent(200).Select(e => $"{e.Time:yyyy-MM-dd HH:mm:ss} [{e.Level}] {e.Source} {e.Message}").ToList(),
                    _ => null,
                };
            }
            catch (Exception ex) { v = new Dictionary<string, object?> { ["loi"] = ex.Message }; }
            if (v != null) kq[ma] = CheBiMat(v, secrets);
        }
        return kq;
    }

    private static List<object> ChungChi(List<string> domains)
    {
        var ds = new List<object>();
        using var my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        my.Open(OpenFlags.ReadOnly);
        foreach (var c in my.Certificates)
            if (CertTools.DomainsOf(c).Any(n => domains.Any(d => CertTools.DomainMatches(n, d) || CertTools.DomainMatches(d, n))))
                ds.Add(new Dictionary<string, object?> { ["chung_chi"] = CertTools.TomTat(c), ["chuoi"] = CertTools.TomTatChuoiKho(c.Thumbprint) });
        return ds;
    }

    private static async Task<List<string>> TlsAsync(List<string> domains)
    {
        var ds = new List<string>();
        // Wildcard names are skipped and at most the first five remaining domains are tested, one
        // after another.
        foreach (var d in domains.Where(x => !x.StartsWith("*.")).Take(5))
            ds.Add((await TlsTester.TestAsync(d, 443)).Summary());
        return ds;
    }

    /// <summary>Che mọi khóa bí mật (API key, PIN) trong dữ liệu trước khi rời máy.</summary>
    private static JsonElement CheBiMat(object value, IReadOnlyCollection<string> secrets)
    {
        var json = JsonSerializer.Serialize(value);
        // Longest secrets are replaced first, so a secret that contains a shorter one is masked
        // whole. For example, with "abc" and "abcdef", doing "abc" first would leave "***def". The
        // JSON-escaped form is also replaced, because Serialize may escape characters inside a
        // secret.
        foreach (var s in secrets.Where(s => !string.IsNullOrWhiteSpace(s)).OrderByDescending(s => s.Length))
            json = json.Replace(s, "***").Replace(JsonSerializer.Serialize(s).Trim('"'), "***");
        // The masked text is parsed back into a JsonElement and cloned so it stays valid after the
        // document is disposed.
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }
}
