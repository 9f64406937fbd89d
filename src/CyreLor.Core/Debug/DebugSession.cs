using System.Text.Json;
using CyreLor.Core.Api;

namespace CyreLor.Core.Debug;

/// <summary>
/// Phiên hỗ trợ của một đơn với nhân viên SeldaDex: mở phiên (mỗi cửa sổ một token), trao đổi kèm dữ liệu chẩn đoán,
/// đọc nhật ký phiên, báo kết quả thao tác được đề xuất, cấp quyền tự sửa, đóng phiên. Lỗi là SeldaDexApiException
/// (DEBUG_USED, DEBUG_CLOSED, DEBUG_QUEUED, DEBUG_TOKEN).
/// </summary>
public sealed class DebugSession(SeldaDexApi api, string orderId)
{
    /// <summary>
    /// Null until MoAsync succeeds; every call after that sends it.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Highest log id seen so far, so NhatKyAsync asks only for later entries. Reset whenever a
    /// session opens.
    /// </summary>
    private long _sau;
    private readonly SemaphoreSlim _doc = new(1, 1);

    public bool DaMo => _token != null;

    private Task<JsonElement> GoiAsync(string action, Dictionary<string, string>? them = null)
    {
        var args = new Dictionary<string, string> { ["order"] = orderId };
        if (_token != null) args["token"] = _token;
        // Extra arguments override order and token when their keys clash.
        if (them != null) foreach (var kv in them) args[kv.Key] = kv.Value;
        return api.DebugCallAsync(action, args);
    }

    /// <summary>
    /// Some replies wrap the session under "session"; others are the session itself.
    /// </summary>
    private static JsonElement Phien(JsonElement d) => d.TryGetProperty("session", out var s) ? s : d;

    public async Task<JsonElement> MoAsync()
    {
        var d = await GoiAsync("debugOpen");
        _token = SeldaDexApi.Str(d, "token");
        _sau = 0;
        return Phien(d);
    }

    public Task<JsonElement> ChatAsync(string text, Dictionary<string, object>? data, bool kiemNgoai)
    {
        var them = new Dictionary<string, string> { ["text"] = text ?? "", ["check_outside"] = kiemNgoai ? "1" : "0" };
        // Diagnostic data travels as a JSON string inside one form field.
        if (data != null) them["data"] = JsonSerializer.Serialize(data);
        return GoiAsync("debugChat", them);
    }

    /// <summary>Mục nhật ký phiên mới từ lần đọc trước.</summary>
    public async Task<JsonElement> NhatKyAsync()
    {
        await _doc.WaitAsync();   // lần đọc định kỳ và lần đọc sau "Gửi" không chồng nhau: cùng _sau thì trả trùng mục
        try
        {
            var d = await GoiAsync("debugLog", new() { ["after"] = _sau.ToString() });
            if (d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var it in items.EnumerateArray()) _sau = Math.Max(_sau, SeldaDexApi.Long(it, "id"));
            return d;
        }
        finally { _doc.Release(); }
    }

    public async Task<JsonElement> QuyenSuaAsync(int minutes) => Phien(await GoiAsync("debugPermit", new() { ["minutes"] = minutes.ToString() }));

    public async Task<JsonElement> DongAsync() => Phien(await GoiAsync("debugClose"));

    /// <summary>Máy chủ SeldaDex kết nối tới tên miền từ bên ngoài và báo chuỗi chứng chỉ được phục vụ.</summary>
    public Task<JsonElement> KiemNgoaiAsync(string domain) => GoiAsync("debugCheckOutside", new() { ["domain"] = domain });

    /// <summary>
    /// Boolean flags are sent as "1" or "0".
    /// </summary>
    public Task BaoKetQuaAsync(long id, bool ok, string result, bool rejected) => GoiAsync("debugResult", new()
    {
        ["id"] = id.ToString(), ["ok"] = ok ? "1" : "0", ["result"] = result ?? "", ["rejected"] = rejected ? "1" : "0",
    });
}
