/*
 * Checks each validation challenge against what the world currently serves, without changing
 * anything. Challenges with DNS data are looked up through a JSON DNS-over-HTTPS resolver, and the
 * rest are checked by fetching the validation file over HTTP. Results come back one per challenge
 * and in order. Any error on one item becomes a failed result for that item, while cancellation
 * stops the whole run.
 */
using System.Text.Json;
using CyreLor.Core.Api;
using CyreLor.Core.Config;

namespace CyreLor.Core.Dcv;

/// <summary>
/// Đối chiếu giá trị xác thực với thực tế mà không đổi gì: bản ghi DNS tra qua DNS-over-HTTPS (JSON,
/// máy phân giải theo cấu hình Dcv.DohUrl), tệp HTTP tải thẳng từ tên miền.
/// </summary>
public static class DcvVerifier
{
    public static async Task<List<DcvCalculator.KetQuaDoiChieu>> DoiChieuAsync(List<DcvChallenge> challenges, CancellationToken ct)
    {
        // The resolver URL is read from a fresh ConfigStore on every call.
        var doh = new ConfigStore().Current.Dcv.DohUrl;
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CyreLor/1.0 (dcv-check)");
        var kq = new List<DcvCalculator.KetQuaDoiChieu>();
        foreach (var ch in challenges)
        {
            // Cancellation is checked before each item, so a cancel request takes effect between
            // lookups.
            ct.ThrowIfCancellationRequested();
            try { kq.Add(ch.HasDns ? await DnsAsync(http, doh, ch, ct) : await HttpAsync(http, ch, ct)); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                kq.Add(new(ch.Domain, ch.HasDns ? "dns" : "http", false, "không tra được: " + ex.Message));
            }
        }
        return kq;
    }

    /// <summary>
    /// Normalises answers for comparison by trimming whitespace, surrounding quotes, a trailing dot
    /// and case. For example, "\"Ab.Example.com.\"" becomes "ab.example.com".
    /// </summary>
    private static string Chuan(string s) => (s ?? "").Trim().Trim('"').TrimEnd('.').ToLowerInvariant();

    private static async Task<DcvCalculator.KetQuaDoiChieu> DnsAsync(HttpClient http, string doh, DcvChallenge ch, CancellationToken ct)
    {
        var url = $"{doh}?name={Uri.EscapeDataString(ch.DnsName)}&type={Uri.EscapeDataString(ch.DnsType)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("application/dns-json");
        using var resp = await http.SendAsync(req, ct);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var thay = new List<string>();
        // Only string "data" fields are collected, and a reply without an Answer array counts as
        // no record.
        if (doc.RootElement.TryGetProperty("Answer", out var ans) && ans.ValueKind == JsonValueKind.Array)
            foreach (var a in ans.EnumerateArray())
                if (a.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String) thay.Add(Chuan(d.GetString()!));
        if (thay.Count == 0) return new(ch.Domain, "dns", false, $"chưa có bản ghi {ch.DnsType} {ch.DnsName}");
        // The check passes if any one of the returned answers equals the expected value.
        bool khop = thay.Contains(Chuan(ch.DnsValue));
        return new(ch.Domain, "dns", khop, khop ? $"{ch.DnsName} → {ch.DnsValue}" : $"{ch.DnsName} đang trỏ tới {string.Join(", ", thay)} (cần {ch.DnsValue})");
    }

    private static async Task<DcvCalculator.KetQuaDoiChieu> HttpAsync(HttpClient http, DcvChallenge ch, CancellationToken ct)
    {
        if (!ch.HasHttp) return new(ch.Domain, "http", false, "không có giá trị để đối chiếu");
        // An explicit Link is preferred. Otherwise the URL is built as plain http on the domain
        // with any "*." prefix removed.
        var url = !string.IsNullOrWhiteSpace(ch.Link) ? ch.Link
            : $"http://{DcvCalculator.Root(ch.Domain)}/.well-known/pki-validation/{ch.FileName}";
        using var resp = await http.GetAsync(url, ct);
        var body = (await resp.Content.ReadAsStringAsync(ct)).Trim();
        if (!resp.IsSuccessStatusCode) return new(ch.Domain, "http", false, $"{url} → HTTP {(int)resp.StatusCode}");
        var want = ch.FileContent.Trim();
        // A match is either the whole trimmed body or just the first line. For example, expected
        // "H\nsectigo.com\nC" matches a body of "H".
        bool khop = body == want || body.Split('\n')[0].Trim() == want.Split('\n')[0].Trim();
        return new(ch.Domain, "http", khop, khop ? url + " đúng nội dung" : $"{url} có nội dung khác: {body.Split('\n')[0].Trim()}");
    }
}
