/*
 * Creates, updates or checks a DNS validation record through the Cloudflare REST API. Every
 * request goes through GoiAsync, which reads the base URL and bearer token from config on each
 * call, sends optional JSON, and either returns the reply's "result" element or throws with
 * Cloudflare's error text. Upsert and Verify both find the zone by walking up the record name's
 * parents, then look up an existing record by type and name. Upsert then leaves, replaces or
 * creates the record, while Verify only compares.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CyreLor.Core.Api;
using CyreLor.Core.Config;

namespace CyreLor.Core.Dcv;

/// <summary>Đặt bản ghi xác thực DNS qua API Cloudflare (token quyền Zone:Read + DNS:Edit).</summary>
public sealed class CloudflareDns
{
    private readonly ConfigStore _cfg;
    /// <summary>
    /// This one client with a 30-second timeout is reused for every request this instance makes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public CloudflareDns(ConfigStore cfg) { _cfg = cfg; }

    private async Task<JsonElement> GoiAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Paths all start with "/", so trimming the configured URL's trailing slash avoids a
        // double slash.
        using var req = new HttpRequestMessage(method, _cfg.Current.Dcv.CloudflareApiUrl.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.CloudflareToken);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonElement root;
        // Clone keeps the element usable after the document is disposed. A body that is not JSON
        // becomes an error carrying the HTTP status code.
        try { using var doc = JsonDocument.Parse(text); root = doc.RootElement.Clone(); }
        catch { throw new InvalidOperationException($"Cloudflare trả về dữ liệu lạ (HTTP {(int)resp.StatusCode})."); }
        if (!root.TryGetProperty("success", out var s) || s.ValueKind != JsonValueKind.True)
        {
            // Messages from the "errors" array are joined with "; ", and an entry without
            // "message" contributes its raw JSON. If nothing is collected, a generic refusal with
            // the status code is thrown instead.
            var loi = root.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Array
                ? string.Join("; ", e.EnumerateArray().Select(x => x.TryGetProperty("message", out var m) ? m.GetString() : x.ToString()))
                : "";
            throw new InvalidOperationException(loi.Length > 0 ? loi : $"Cloudflare từ chối (HTTP {(int)resp.StatusCode}).");
        }
        return root.GetProperty("result");
    }

    public async Task<(bool, string)> TestTokenAsync()
    {
        // A blank token is rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(_cfg.CloudflareToken)) return (false, "Chưa nhập API token Cloudflare.");
        try
        {
            var r = await GoiAsync(HttpMethod.Get, "/user/tokens/verify", null, default);
            return (true, "Token Cloudflare hợp lệ (" + SeldaDexApi.Str(r, "status") + ").");
        }
        catch (Exception ex) { return (false, "Token Cloudflare không dùng được: " + ex.Message); }
    }

    /// <summary>Vùng (zone) chứa tên: thử lần lượt từ tên đầy đủ lên các tên cha.</summary>
    private async Task<(string Id, string Name)?> TimVungAsync(string name, CancellationToken ct)
    {
        var labels = name.Trim().TrimEnd('.').Split('.');
        for (int i = 0; i < labels.Length - 1; i++)
        {
            var ungVien = string.Join(".", labels.Skip(i));
            var r = await GoiAsync(HttpMethod.Get, "/zones?name=" + Uri.EscapeDataString(ungVien), null, ct);
            // The first zone of the first non-empty answer wins, and an empty array moves on to
            // the next parent.
            foreach (var z in r.EnumerateArray()) return (SeldaDexApi.Str(z, "id"), SeldaDexApi.Str(z, "name"));
        }
        return null;
    }

    private async Task<JsonElement?> TimBanGhiAsync(string zoneId, DcvChallenge ch, CancellationToken ct)
    {
        // Only the first record matching type and name, with the trailing dot removed, is used.
        var r = await GoiAsync(HttpMethod.Get, $"/zones/{zoneId}/dns_records?type={ch.DnsType}&name={Uri.EscapeDataString(ch.DnsName.TrimEnd('.'))}", null, ct);
        foreach (var x in r.EnumerateArray()) return x;
        return null;
    }

    /// <summary>Tạo hoặc sửa bản ghi xác thực (tắt proxy); Detail = mã bản ghi.</summary>
    public async Task<DcvActionResult> UpsertRecordAsync(DcvChallenge ch, CancellationToken ct)
    {
        if (!ch.HasDns) return new DcvActionResult(false, "Chưa có tên/giá trị bản ghi DNS.");
        try
        {
            var vung = await TimVungAsync(ch.DnsName, ct);
            if (vung is null) return new DcvActionResult(false, $"Không thấy vùng Cloudflare nào chứa {ch.DnsName} (token có quyền Zone:Read?).");
            // TTL 120 with proxied=false keeps the record DNS-only with a short cache time, so
            // lookups return the value itself.
            var body = new Dictionary<string, object> { ["type"] = ch.DnsType, ["name"] = ch.DnsName.TrimEnd('.'), ["content"] = ch.DnsValue.TrimEnd('.'), ["ttl"] = 120, ["proxied"] = false };
            var cu = await TimBanGhiAsync(vung.Value.Id, ch, ct);
            if (cu is JsonElement c)
            {
                var id = SeldaDexApi.Str(c, "id");
                // Values are compared ignoring case and a trailing dot. If they already match,
                // nothing is written and the existing id is returned.
                if (string.Equals(SeldaDexApi.Str(c, "content").TrimEnd('.'), ch.DnsValue.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                    return new DcvActionResult(true, $"Bản ghi {ch.DnsType} {ch.DnsName} đã đúng trên Cloudflare.", id);
                // A record with a different value is overwritten in place with the full body.
                await GoiAsync(HttpMethod.Put, $"/zones/{vung.Value.Id}/dns_records/{id}", body, ct);
                return new DcvActionResult(true, $"Đã sửa bản ghi {ch.DnsType} {ch.DnsName} → {ch.DnsValue} trên Cloudflare ({vung.Value.Name}).", id);
            }
            var moi = await GoiAsync(HttpMethod.Post, $"/zones/{vung.Value.Id}/dns_records", body, ct);
            return new DcvActionResult(true, $"Đã tạo bản ghi {ch.DnsType} {ch.DnsName} → {ch.DnsValue} trên Cloudflare ({vung.Value.Name}).", SeldaDexApi.Str(moi, "id"));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return new DcvActionResult(false, "Cloudflare: " + ex.Message); }
    }

    /// <summary>Đọc lại bản ghi trên Cloudflare xem đúng giá trị chưa.</summary>
    public async Task<DcvActionResult> VerifyRecordAsync(DcvChallenge ch, CancellationToken ct)
    {
        try
        {
            var vung = await TimVungAsync(ch.DnsName, ct);
            // A missing zone and a missing record both end in the same "no record" result.
            var c = vung is null ? null : await TimBanGhiAsync(vung.Value.Id, ch, ct);
            if (c is not JsonElement r) return new DcvActionResult(false, $"Cloudflare chưa có bản ghi {ch.DnsType} {ch.DnsName}.");
            var co = SeldaDexApi.Str(r, "content").TrimEnd('.');
            return string.Equals(co, ch.DnsValue.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)
                ? new DcvActionResult(true, $"Cloudflare đã có {ch.DnsName} → {co}.", SeldaDexApi.Str(r, "id"))
                : new DcvActionResult(false, $"{ch.DnsName} trên Cloudflare đang là {co}, cần {ch.DnsValue}.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return new DcvActionResult(false, "Cloudflare: " + ex.Message); }
    }
}
