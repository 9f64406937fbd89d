/*
 * Wraps the SeldaDex HTTP API behind typed async methods. Most public methods build a string
 * dictionary of arguments and send it through CallAsync, then map the returned JSON element into
 * model objects with the static Str/Int/Long/Bool/Date/StrList readers; certificate downloads send
 * their own GET instead. Every request first takes a slot in a one-hour sliding window of 1900
 * requests, then waits under a semaphore until at least 1.1 seconds have passed since the previous
 * request. Some reads go through a short-lived in-memory cache keyed by action and order id, and
 * POST calls clear matching cache entries before they are sent. Reads are retried after timeouts,
 * network errors and HTTP 429, while a POST is resent only after a 429 or when the socket never
 * connected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyreLor.Core.Config;

namespace CyreLor.Core.Api;

/// <summary>
/// Client gọi API SeldaDex. Lệnh đọc đi bằng GET, lệnh tác động dùng POST + form-url-encoded,
/// xác thực bằng header API-KEY. Phản hồi dạng
///   { "success": 1|0, "code": "...", "message": "...", "data": {...} }
///
/// Giới hạn: tối đa 1900 request/giờ/API key.
/// Mặc định khoảng cách ≥ 1.1s giữa hai request.
/// </summary>
public sealed class SeldaDexApi : IDisposable
{
    /// <summary>
    /// Minimum gap between the starts of two requests from this instance. CallAsync and
    /// DownloadCertFileAsync both enforce it through _lastCall, guarded by _gate.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(1100);

    /// <summary>
    /// Client for normal calls and certificate downloads. Its timeout comes from config, with a
    /// floor of 15 seconds.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Second client with a fixed long timeout. CallAsync picks it only when dai is true, as
    /// DebugCallAsync does.
    /// </summary>
    private readonly HttpClient _httpDai;
    private readonly ConfigStore _cfg;
    /// <summary>
    /// One-slot semaphore that serialises reading and updating _lastCall. It is held only during
    /// the spacing delay, not while the HTTP request is in flight, so slow responses do not block
    /// other callers from starting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// UTC time the previous request was let through. MinValue makes the first computed wait hugely
    /// negative, so the first call never waits.
    /// </summary>
    private DateTime _lastCall = DateTime.MinValue;
    private const int ToiDaMoiGio = 1900;
    /// <summary>
    /// UTC timestamps of requests taken in the last hour, oldest first. Access is locked on the
    /// queue itself, and its count is compared against ToiDaMoiGio.
    /// </summary>
    private readonly Queue<DateTime> _lanGoi = new();

    /// <summary>Còn bao nhiêu request trong 1 giờ qua trước khi chạm giới hạn của SeldaDex.</summary>
    public int ConLaiTrongGio
    {
        // Prunes expired timestamps before counting, so the value reflects the window at the
        // moment of reading. For example, with 1850 timestamps inside the last hour it returns 50;
        // Math.Max keeps the result from going below 0.
        get
        {
            lock (_lanGoi)
            {
                // Must run inside the lock, since DonLichSu mutates the shared queue.
                DonLichSu();
                return Math.Max(0, ToiDaMoiGio - _lanGoi.Count);
            }
        }
    }

    /// <summary>
    /// Expects the caller to hold the lock on _lanGoi. Entries are enqueued in time order, so
    /// removal can stop at the first timestamp that is still inside the one-hour window.
    /// </summary>
    private void DonLichSu()
    {
        var moc = DateTime.UtcNow.AddHours(-1);
        while (_lanGoi.Count > 0 && _lanGoi.Peek() < moc) _lanGoi.Dequeue();
    }

    /// <summary>
    /// Reserves an hourly slot for one request, waiting as long as needed. Checking the count and
    /// enqueuing happen in the same locked step, so two concurrent callers cannot both take the
    /// last free slot.
    /// </summary>
    private async Task ChoHanMucGioAsync(string action, CancellationToken ct)
    {
        while (true)
        {
            TimeSpan cho;
            lock (_lanGoi)
            {
                DonLichSu();
                if (_lanGoi.Count < ToiDaMoiGio)
                {
                    // The slot is recorded before the request is sent, so a request that later
                    // fails still counts. Each retry in CallAsync calls this again and takes
                    // another slot.
                    _lanGoi.Enqueue(DateTime.UtcNow);
                    return;
                }
                // Time until the oldest entry drops out of the window. For example, if the oldest
                // call was 45 minutes ago, the wait is 15 minutes.
                cho = _lanGoi.Peek().AddHours(1) - DateTime.UtcNow;
            }
            // The one-second floor stops a tight loop when the computed wait is zero or negative.
            if (cho < TimeSpan.FromSeconds(1)) cho = TimeSpan.FromSeconds(1);
            AppLog.Warn($"Đã dùng hết {ToiDaMoiGio} request/giờ của API key, chờ {cho.TotalMinutes:0.#} phút rồi chạy tiếp ({action}).", "api");
            // Sleeps at most one minute per round, then rechecks and logs again; in the 15-minute
            // example it loops about 15 times. Cancelling ct ends the wait with an exception.
            await Task.Delay(cho > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : cho, ct);
        }
    }

    /// <summary>
    /// A passed-in handler is owned by _http, which disposes it, while _httpDai shares it without
    /// disposing it. Without a handler, each client creates its own. Both timeouts are read once
    /// here, so later changes to TimeoutSeconds do not apply to this instance.
    /// </summary>
    public SeldaDexApi(ConfigStore cfg, HttpMessageHandler? handler = null)
    {
        _cfg = cfg;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The configured timeout is raised to at least 15 seconds: a setting of 10 gives 15
        // seconds, and 60 gives 60 seconds.
        _http.Timeout = TimeSpan.FromSeconds(Math.Max(15, cfg.Current.Api.TimeoutSeconds));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CyreLor/1.0 (+windows)");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Client cho các lệnh dài: thời gian chờ tới 240 giây.
        _httpDai = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The long client's timeout is fixed rather than taken from config.
        _httpDai.Timeout = TimeSpan.FromSeconds(240);
        _httpDai.DefaultRequestHeaders.UserAgent.ParseAdd("CyreLor/1.0 (+windows)");
        _httpDai.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Read from the current config on every request, so a changed base URL applies at once.
    /// Trailing slashes are trimmed so that a base ending in '/' still joins the action with
    /// exactly one slash.
    /// </summary>
    private string BaseUrl => _cfg.Current.Api.BaseUrl.TrimEnd('/');

    // ---- Bộ nhớ tạm ----

    /// <summary>
    /// Trả về kết quả <paramref name="lay"/> nhưng nhớ trong bộ nhớ trong <paramref name="giay"/> giây.
    /// Nhiều trang xem cùng một đơn (chi tiết, DCV, SAN, bản cấp) cùng gọi lúc mở.
    /// </summary>
    private readonly Dictionary<string, (DateTime het, object gia)> _nhoTam = new();
    /// <summary>
    /// Lock for _nhoTam. Values are stored as object together with an expiry time, so one
    /// dictionary holds every cached result type.
    /// </summary>
    private readonly object _khoaNho = new();
    /// <summary>
    /// The lock is not held across the await, so two concurrent misses on the same key both call
    /// lay, and the later result overwrites the earlier one. An exception from lay is not cached,
    /// because storing happens only after a successful await. Every hit returns the same stored
    /// instance.
    /// </summary>
    private async Task<T> NhoTamAsync<T>(string khoa, int giay, Func<Task<T>> lay)
    {
        // A duration of 0 disables caching; GiayNho and GiayNhoDanhMuc also turn negative config
        // values into 0.
        if (giay <= 0) return await lay();
        lock (_khoaNho)
        {
            // A hit needs an unexpired entry whose value is of type T. A stored null never matches
            // "is T", so null results are fetched again on each call.
            if (_nhoTam.TryGetValue(khoa, out var x) && x.het > DateTime.UtcNow && x.gia is T cu)
                return cu;
        }
        var kq = await lay();
        lock (_khoaNho)
        {
            _nhoTam[khoa] = (DateTime.UtcNow.AddSeconds(giay), kq!);
            // Once the dictionary holds more than 400 entries, expired ones are swept out.
            // Unexpired entries stay, so the count can remain above 400.
            if (_nhoTam.Count > 400)
                foreach (var k in _nhoTam.Where(x => x.Value.het <= DateTime.UtcNow).Select(x => x.Key).ToList())
                    _nhoTam.Remove(k);
        }
        return kq;
    }

    /// <summary>
    /// Cache lifetime for per-order reads (details, DCV, SAN status, cert versions).
    /// </summary>
    private int GiayNho => Math.Max(0, _cfg.Current.Api.CacheSeconds);
    /// <summary>
    /// Cache lifetime for catalog reads (customers and products).
    /// </summary>
    private int GiayNhoDanhMuc => Math.Max(0, _cfg.Current.Api.CacheSecondsCatalog);

    /// <summary>Bỏ nhớ tạm — dùng sau khi vừa tác động (phát hành, ghi hồ sơ...) để xem kết quả mới.</summary>
    public void XoaNhoTam(string? orderId = null)
    {
        // A blank id clears everything. Otherwise it removes every key that contains the id as a
        // case-insensitive substring, such as "chitiet|M01", "dcv|M01" or "bancap|M01|True",
        // together with every key starting with "orders|". Substring matching means an id like
        // "M01" also removes "chitiet|M012".
        lock (_khoaNho)
        {
            if (string.IsNullOrWhiteSpace(orderId)) { _nhoTam.Clear(); return; }
            foreach (var k in _nhoTam.Keys.Where(k => k.Contains(orderId, StringComparison.OrdinalIgnoreCase)).ToList())
                _nhoTam.Remove(k);
            foreach (var k in _nhoTam.Keys.Where(k => k.StartsWith("orders|", StringComparison.Ordinal)).ToList())
                _nhoTam.Remove(k);
        }
    }

    /// <summary>Có API key hợp lệ hay không.</summary>
    public bool HasApiKey => !string.IsNullOrWhiteSpace(_cfg.ApiKey);

    /// <summary>
    /// Gọi 1 action. <paramref name="dai"/> thì dùng kết nối RIÊNG có thời gian chờ dài.
    /// Lệnh tác động (<paramref name="post"/>) KHÔNG tự gửi lại khi hết thời gian chờ hay rớt kết nối giữa chừng:
    /// nếu phía SeldaDex đã nhận, thao tác đã xong ở đó.
    /// </summary>
    private async Task<JsonElement> CallAsync(string action, IDictionary<string, string>? args = null, bool post = false,
                                              CancellationToken ct = default, bool dai = false)
    {
        // The key is read on every call, so a key changed in config takes effect on the next
        // request.
        var key = _cfg.ApiKey;
        bool dungPin = _cfg.DungPinDon;
        // Without a key, the call is allowed only in PIN mode. The exception is thrown before any
        // hourly slot is taken.
        if (string.IsNullOrWhiteSpace(key) && !dungPin)
            throw new SeldaDexApiException("Chưa cấu hình API key của tài khoản SeldaDex (hoặc mã đơn + mã PIN nếu máy này chỉ lo một đơn).", "NO_API_KEY");

        if (dungPin)
        {
            // Gửi kèm tất cả mã PIN của máy.
            var pins = _cfg.OrderPins;
            // Copies args before changing them, so the caller's dictionary is never modified.
            // Every configured PIN is sent, joined with commas.
            args = args is null ? new Dictionary<string, string>() : new Dictionary<string, string>(args);
            args["pin"] = string.Join(",", pins);
            // Lệnh chưa ghi rõ mã đơn: tự thêm khi máy chỉ có ĐÚNG một mã PIN và đã cấu hình mã đơn.
            if ((!args.TryGetValue("order", out var os) || string.IsNullOrWhiteSpace(os)))
            {
                // Fills in an order only when the caller gave none or a blank one. With exactly
                // one PIN and a PinOrder of " M05 ", order becomes "M05". In every other case a
                // blank "order" key is removed.
                var maDon = _cfg.Current.Api.PinOrder.Trim();
                if (pins.Count == 1 && !string.IsNullOrWhiteSpace(maDon)) args["order"] = maDon;
                else args.Remove("order");  // nhiều đơn: bỏ tham số rỗng.
            }
        }

        // There is no loop bound; the loop ends only by return or throw. The attempt counter is
        // shared by every kind of failure: a read that times out twice and then gets a 429 on try
        // 3 still waits and retries, but a 429 or a timeout on try 4 throws.
        for (int attempt = 1; ; attempt++)
        {
            // Hạn mức 1900/giờ/API key. Nếu SeldaDex trả 429 ở dưới thì vẫn có thử lại.
            await ChoHanMucGioAsync(action, ct);
            await _gate.WaitAsync(ct);
            try
            {
                // For example, if the last request started 0.4 s ago, this waits 0.7 s. _lastCall
                // is set after the wait and before release, so the next waiter measures its gap
                // from this point.
                var cho = MinInterval - (DateTime.UtcNow - _lastCall);
                if (cho > TimeSpan.Zero) await Task.Delay(cho, ct);
                _lastCall = DateTime.UtcNow;
            }
            finally { _gate.Release(); }

            // Lệnh tác động có thể ĐỔI dữ liệu đã nhớ tạm — làm mới ngay trước khi gọi
            // để màn hình không đọc lại kết quả cũ.
            if (post && attempt == 1)
            {
                // Runs only on the first attempt, and before sending, so the cache is cleared even
                // if the request then fails. With an order argument, only that order's entries and
                // the "orders|" keys are dropped; otherwise the whole cache is cleared.
                // DebugCallAsync also counts as a POST here.
                if (args is not null && args.TryGetValue("order", out var od)) XoaNhoTam(od);
                else XoaNhoTam();
            }
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var req = BuildRequest(action, args, post, key);
            HttpResponseMessage resp;
            try { resp = await (dai ? _httpDai : _http).SendAsync(req, ct); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Hết thời gian chờ: lệnh tác động có thể ĐÃ được xử lý ở phía SeldaDex —
                // KHÔNG tự gửi lại trường hợp này.
                if (post) throw new SeldaDexApiException(
                    $"Hết thời gian chờ khi gọi {action}. Lệnh có thể đã được máy chủ nhận — hãy kiểm tra lại đơn trước khi gửi lại.", "TIMEOUT");
                // A TaskCanceledException while ct is not cancelled is treated as the HttpClient
                // timeout; cancellation by the caller propagates unchanged. A read is retried
                // straight away, with only the normal spacing, until try 3 times out.
                if (attempt >= 3) throw new SeldaDexApiException($"Hết thời gian chờ khi gọi {action}.", "TIMEOUT");
                continue;
            }
            catch (HttpRequestException ex)
            {
                // Lệnh tác động: chỉ tự gửi lại nếu request CHƯA tới được máy chủ (SocketException);
                // mất kết nối giữa chừng thì KHÔNG gửi lại — tránh ghi trùng.
                bool chuaGuiDuoc = ex.InnerException is System.Net.Sockets.SocketException;
                // Only an inner SocketException counts as "never reached the server". A POST that
                // fails in any other way is reported at once as NETWORK.
                if (post && !chuaGuiDuoc) throw new SeldaDexApiException(
                    $"Mất kết nối khi gọi {action}: {ex.Message}. Lệnh có thể đã được máy chủ nhận — kiểm tra lại đơn trước khi gửi lại.", "NETWORK");
                if (attempt >= 3) throw new SeldaDexApiException($"Không kết nối được tới SeldaDex: {ex.Message}", "NETWORK");
                // Backoff grows with the attempt: 3 s after try 1 and 6 s after try 2; a failure
                // on try 3 throws.
                await Task.Delay(TimeSpan.FromSeconds(3 * attempt), ct);
                continue;
            }

            using (resp)
            {
                // The body is read before the status is checked, so an HTML error page ends up as
                // BAD_RESPONSE showing its first 300 characters.
                var body = await resp.Content.ReadAsStringAsync(ct);

                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // Uses Retry-After only when it is a delta. A date-form header, or no header
                    // at all, gives 30 seconds.
                    var retry = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(30);
                    AppLog.Warn($"Bị giới hạn tần suất API, chờ {retry.TotalSeconds:0}s rồi thử lại ({action})", "api");
                    // The fourth 429 in a row, counting other failures toward the attempt number,
                    // throws RATE_LIMIT carrying status 429.
                    if (attempt >= 4) throw new SeldaDexApiException("API đang giới hạn tần suất, thử lại sau.", "RATE_LIMIT", 429);
                    await Task.Delay(retry, ct);
                    continue;
                }

                JsonDocument doc;
                // Any non-JSON body is rejected with its HTTP status code, whether or not that
                // status signals success.
                try { doc = JsonDocument.Parse(body); }
                catch
                {
                    throw new SeldaDexApiException($"SeldaDex trả về dữ liệu không phải JSON (HTTP {(int)resp.StatusCode}): {Trim(body)}",
                                                 "BAD_RESPONSE", (int)resp.StatusCode);
                }

                using (doc)
                {
                    var root = doc.RootElement;
                    // Success means JSON true or the literal number 1; "1" as a string, 1.0, false
                    // and 0 all count as failure. The HTTP status is not checked, so the JSON flag
                    // alone decides.
                    bool ok = root.TryGetProperty("success", out var s)
                              && (s.ValueKind == JsonValueKind.True || s.ValueKind == JsonValueKind.Number && s.GetRawText() == "1");
                    if (!ok)
                    {
                        // The server's code and message are passed through in the exception; a
                        // missing code becomes "".
                        var code = Str(root, "code");
                        var message = Str(root, "message");
                        throw new SeldaDexApiException(string.IsNullOrWhiteSpace(message) ? $"API lỗi ({action})" : message,
                                                     code, (int)resp.StatusCode);
                    }
                    // Một số endpoint trả data ở gốc, số khác bọc trong "data" hoặc "result".
                    if (root.TryGetProperty("data", out var data)) return data.Clone();
                    // "data" is preferred, then "result", then the whole root. Clone copies the
                    // element out of doc, which is disposed when this block ends; returning an
                    // uncloned element would leave callers reading a disposed document.
                    if (root.TryGetProperty("result", out var result)) return result.Clone();
                    return root.Clone();
                }
            }
        }
    }

    /// <summary>
    /// For GET, each key and value is escaped with Uri.EscapeDataString and put in the query
    /// string, so {order: M01, full: 1} becomes base/getOrderStatus?order=M01&amp;full=1. For POST,
    /// the args go in a form-urlencoded body. Both carry the API-KEY header, and in PIN mode the
    /// PIN list travels with the args.
    /// </summary>
    private HttpRequestMessage BuildRequest(string action, IDictionary<string, string>? args, bool post, string key)
    {
        // The action name is inserted without escaping.
        var url = $"{BaseUrl}/{action}";
        HttpRequestMessage req;
        if (!post)
        {
            // Lệnh đọc đi bằng GET: args truyền trên URL.
            if (args is { Count: > 0 })
            {
                var qs = string.Join("&", args.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
                url = url + "?" + qs;
            }
            req = new HttpRequestMessage(HttpMethod.Get, url);
        }
        else
        {
            var formPairs = args ?? new Dictionary<string, string>();
            req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(formPairs),
            };
        }
        // TryAddWithoutValidation adds the header without header-format checks.
        req.Headers.TryAddWithoutValidation("API-KEY", key);
        return req;
    }

    /// <summary>
    /// Keeps error messages short: bodies longer than 300 characters are cut to 300 and end with an
    /// ellipsis.
    /// </summary>
    private static string Trim(string s)
    {
        const int max = 300;
        return s.Length <= max ? s : s[..max] + "…";
    }

    // ---- Trợ giúp đọc JSON ----

    internal static string Str(JsonElement el, string name)
    {
        // A non-object element or a missing property gives "". Numbers keep their raw JSON text
        // (12.50 stays "12.50"), booleans become "1" or "0", and null, arrays and objects give "".
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => "",
        };
    }

    /// <summary>
    /// A JSON integer is taken directly; a value beyond int range is cast from long and wraps
    /// instead of failing. Anything else goes through Str and int.TryParse: "42" gives 42, "1,000"
    /// gives 1000, true gives 1, and 3.5 or "abc" give 0.
    /// </summary>
    internal static int Int(JsonElement el, string name)
    {
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return (int)n;
        }
        return int.TryParse(Str(el, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
    }

    /// <summary>
    /// Same path as Int, but returns the long without narrowing; anything unparseable gives 0.
    /// </summary>
    internal static long Long(JsonElement el, string name)
    {
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        }
        return long.TryParse(Str(el, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) ? x : 0;
    }

    /// <summary>
    /// Numbers are true when they are a non-zero integer, so 0.5 is false. Strings count as true
    /// only for "1", "true" or "True", so "TRUE" and "yes" are false. A missing property is false.
    /// </summary>
    internal static bool Bool(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True",
            _ => false,
        };
    }

    /// <summary>
    /// Blank strings and values starting with "0000" (all-zero dates) give null, as does any text
    /// DateTime.TryParse rejects under the invariant culture.
    /// </summary>
    internal static DateTime? Date(JsonElement el, string name)
    {
        var s = Str(el, name);
        if (string.IsNullOrWhiteSpace(s) || s.StartsWith("0000")) return null;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// Never returns null: a missing or non-array property gives an empty list. Only string items
    /// are kept, and blank strings are skipped.
    /// </summary>
    internal static List<string> StrList(JsonElement el, string name)
    {
        var list = new List<string>();
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in arr.EnumerateArray())
                if (it.ValueKind == JsonValueKind.String) { var v = it.GetString(); if (!string.IsNullOrWhiteSpace(v)) list.Add(v!); }
        }
        return list;
    }

    // ===================== GetAccount =====================

    public async Task<AccountInfo> GetAccountAsync(CancellationToken ct = default)
    {
        // Not cached. Only entries in "customers" that fit an Int32 are kept, and the group name
        // is taken from the nested "group" object when there is one.
        var d = await CallAsync("getAccount", null, false, ct);
        var customers = new List<int>();
        if (d.TryGetProperty("customers", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray()) if (c.TryGetInt32(out var n)) customers.Add(n);
        string groupName = d.TryGetProperty("group", out var g) && g.ValueKind == JsonValueKind.Object
            ? Str(g, "name") : "";
        return new AccountInfo
        {
            Id = Int(d, "id"),
            Name = Str(d, "name"),
            Email = Str(d, "email"),
            Role = Str(d, "role"),
            GroupName = groupName,
            Balance = Long(d, "balance"),
            Currency = Str(d, "currency"),
            Customers = customers,
            IpWhitelist = StrList(d, "api_ip_whitelist"),
        };
    }

    // ===================== Danh sách đơn hàng (phân trang) =====================

    /// <summary>Nhận tiến độ tải danh sách trả nhiều trang — để màn hình hiển thị "Đang tải trang 3/5".</summary>
    public event Action<int, int, int>? TienDoTrang;

    /// <summary>Một trang danh sách đơn kèm tổng số đơn và số trang.</summary>
    public sealed record TrangDon(List<OrderSummary> DanhSach, int Tong, int SoTrang, int Trang);

    /// <summary>
    /// Lấy một trang danh sách đơn (tối đa 100/trang). Bản đi một trang giúp hiện dữ liệu
    /// ngay, phần còn lại do bên gọi tải tiếp.
    /// </summary>
    public async Task<TrangDon> GetOrdersPageAsync(int page = 1, int rows = 100, string? domain = null, string? status = null,
                                                   int? customer = null, int? expiringDays = null, CancellationToken ct = default)
    {
        // Out-of-range inputs are corrected instead of rejected: page 0 becomes 1, and rows 0 or
        // 250 become 100.
        if (page < 1) page = 1;
        if (rows < 1 || rows > 100) rows = 100;
        var args = new Dictionary<string, string> { ["rows"] = rows.ToString(), ["page"] = page.ToString() };
        // Domain is trimmed, while status is sent as given. Customer and expiring are sent only
        // when they are positive.
        if (!string.IsNullOrWhiteSpace(domain)) args["domain"] = domain.Trim();
        if (!string.IsNullOrWhiteSpace(status)) args["status"] = status!;
        if (customer is > 0) args["customer"] = customer.Value.ToString();
        if (expiringDays is > 0) args["expiring"] = expiringDays.Value.ToString();

        var d = await CallAsync("getOrders", args, false, ct);
        var ds = new List<OrderSummary>();
        if (d.TryGetProperty("list", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var o in arr.EnumerateArray()) ds.Add(ParseOrder(o));
        // SoTrang is at least 1 even when "pages" is missing. Trang echoes the requested page
        // after clamping, not a value from the server.
        return new TrangDon(ds, Int(d, "total"), Math.Max(1, Int(d, "pages")), page);
    }

    /// <summary>
    /// Lấy toàn bộ danh sách đơn của tài khoản, tự gọi tiếp từng trang cho tới hết (mỗi trang ≤100 đơn, tối đa 100 trang).
    /// Có thể đặt bộ lọc status/customer/expiring nếu cần.
    /// </summary>
    public async Task<List<OrderSummary>> GetOrdersAsync(string? status = null, int? customer = null,
                                                         int? expiringDays = null, CancellationToken ct = default)
    {
        // Stops at the first of: a missing list, an empty page, reaching the reported page count,
        // or page 100 (at most 10000 orders at 100 per page). If "pages" is missing it reads as 0,
        // and Math.Max makes the loop stop after page 1. Each page is a separate call, so ten
        // pages take at least about ten seconds of spacing.
        var orders = new List<OrderSummary>();
        const int rows = 100;
        for (int page = 1; page <= 100; page++)
        {
            var args = new Dictionary<string, string> { ["rows"] = rows.ToString(), ["page"] = page.ToString() };
            if (!string.IsNullOrWhiteSpace(status)) args["status"] = status!;
            if (customer is > 0) args["customer"] = customer.Value.ToString();
            if (expiringDays is > 0) args["expiring"] = expiringDays.Value.ToString();
            var d = await CallAsync("getOrders", args, false, ct);
            if (!d.TryGetProperty("list", out var arr) || arr.ValueKind != JsonValueKind.Array) break;
            int gotThisPage = 0;
            foreach (var o in arr.EnumerateArray()) { orders.Add(ParseOrder(o)); gotThisPage++; }
            int pages = Int(d, "pages");
            // Progress is raised only when there are more than 3 pages, synchronously on the
            // calling context. With 5 pages, page 1 reports (1, 5, 100).
            if (pages > 3) TienDoTrang?.Invoke(page, pages, orders.Count);
            if (gotThisPage == 0 || page >= Math.Max(1, pages)) break;
        }
        return orders;
    }

    /// <summary>
    /// days_left is kept only when it is a JSON number; a string "5" gives null. The product is
    /// parsed only when it is an object.
    /// </summary>
    private static OrderSummary ParseOrder(JsonElement o) => new()
    {
        OrderId = Str(o, "order_id"),
        Order = Int(o, "order"),
        Domain = Str(o, "domain"),
        Status = Str(o, "status"),
        OrderType = Str(o, "order_type"),
        PeriodMonths = Int(o, "period"),
        Paid = Bool(o, "paid"),
        Price = Long(o, "price"),
        ValidFrom = Date(o, "valid_from"),
        ValidTill = Date(o, "valid_till"),
        DaysLeft = o.TryGetProperty("days_left", out var dl) && dl.ValueKind == JsonValueKind.Number ? dl.GetInt32() : null,
        Customer = Int(o, "customer"),
        Pin = Str(o, "pin"),
        SanTotal = Int(o, "san_total"),
        San = StrList(o, "san"),
        OrderValidTill = Date(o, "order_valid_till"),
        FirstValidFrom = Date(o, "first_valid_from"),
        ReissuePending = Bool(o, "reissue_pending"),
        DateModify = Date(o, "date_modify"),
        Product = o.TryGetProperty("product", out var p) && p.ValueKind == JsonValueKind.Object ? ParseProduct(p) : null,
    };

    private static ProductInfo ParseProduct(JsonElement p) => new()
    {
        Id = Int(p, "product"),
        Name = Str(p, "name"),
        Brand = Str(p, "brand"),
        Type = Str(p, "type"),
        Validation = Str(p, "validation"),
    };

    // ===================== GetOrderDetails / getOrderStatus =====================

    public Task<OrderDetail> GetOrderDetailsAsync(string order, CancellationToken ct = default)
        => NhoTamAsync($"chitiet|{order}", GiayNho, () => GetOrderDetailsCoreAsync(order, ct));
    /// <summary>
    /// The public wrapper caches the result under "chitiet|" plus the order for GiayNho seconds;
    /// XoaNhoTam(order) or any POST naming the order removes it. A cached hit ignores the current
    /// caller's ct.
    /// </summary>
    private async Task<OrderDetail> GetOrderDetailsCoreAsync(string order, CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["order"] = order };
        var d = await CallAsync("getOrderDetails", args, false, ct);
        return ParseDetail(d);
    }

    /// <summary>
    /// Never cached and always asks for full=1. Its result does not update the "chitiet|" entry, so
    /// a cached GetOrderDetailsAsync result can be older than what this returns.
    /// </summary>
    public async Task<OrderDetail> GetOrderStatusAsync(string order, bool refresh = false, CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["order"] = order, ["full"] = "1" };
        if (refresh) args["refresh"] = "1";
        var d = await CallAsync("getOrderStatus", args, false, ct);
        return ParseDetail(d);
    }

    /// <summary>
    /// Shared mapper for getOrderDetails, getOrderStatus, reissueOrder, renewOrder and
    /// activateOrder. Status falls back to "order_status" when "status" is empty. Raw keeps the
    /// whole element, which CallAsync already cloned, so it stays readable.
    /// </summary>
    private static OrderDetail ParseDetail(JsonElement d)
    {
        // Reissue dates that fail to parse are skipped, so the list may be shorter than the JSON
        // array.
        var dates = new List<DateTime>();
        if (d.TryGetProperty("next_reissue_dates", out var nr) && nr.ValueKind == JsonValueKind.Array)
            foreach (var n in nr.EnumerateArray())
                if (DateTime.TryParse(n.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var x)) dates.Add(x);

        return new OrderDetail
        {
            OrderId = Str(d, "order_id"),
            Order = Int(d, "order"),
            Domain = Str(d, "domain"),
            San = StrList(d, "san"),
            Status = Str(d, "status") is { Length: > 0 } ? Str(d, "status") : Str(d, "order_status"),
            StatusDescription = Str(d, "status_description"),
            Product = d.TryGetProperty("product", out var p) && p.ValueKind == JsonValueKind.Object ? ParseProduct(p) : null,
            Customer = Int(d, "customer"),
            Pin = Str(d, "pin"),
            DcvMethod = Str(d, "dcv_method"),
            ApproverEmail = Str(d, "approver_email"),
            Dcv = DcvParser.Parse(d, Str(d, "domain")),
            ValidFrom = Date(d, "valid_from"),
            ValidTill = Date(d, "valid_till"),
            FirstValidFrom = Date(d, "first_valid_from"),
            OrderValidTill = Date(d, "order_valid_till"),
            NextReissueDates = dates,
            Csr = Str(d, "csr"),
            Key = Str(d, "key"),
            Crt = Str(d, "crt"),
            Ca = Str(d, "ca"),
            CaOrderId = Str(d, "ca_order_id"),
            UniqueCode = Str(d, "unique_code"),
            PeriodMonths = Int(d, "period"),
            Locked = Bool(d, "locked"),
            ReissuePending = Bool(d, "reissue_pending"),
            ReissueSince = Date(d, "reissue_since"),
            Raw = d,
        };
    }

    // ===================== DCV: lấy thử thách xác thực =====================

    /// <summary>
    /// Lấy thử thách xác thực (email/DNS/HTTP) cho đơn.
    /// <paramref name="fresh"/> = true ⇒ yêu cầu thử thách mới, bỏ qua bộ nhớ tạm.
    /// </summary>
    public Task<List<DcvChallenge>> GetDomainAlternativeAsync(string order, bool fresh = false, CancellationToken ct = default)
        => fresh ? GetDomainAlternativeCoreAsync(order, true, ct)
                 : NhoTamAsync($"dcv|{order}", GiayNho, () => GetDomainAlternativeCoreAsync(order, false, ct));
    /// <summary>
    /// A fresh request bypasses the cache without updating the "dcv|" entry, so a later non-fresh
    /// call can still return the older cached challenges until they expire.
    /// </summary>
    private async Task<List<DcvChallenge>> GetDomainAlternativeCoreAsync(string order, bool fresh, CancellationToken ct)
    {
        var args = new Dictionary<string, string> { ["order"] = order };
        if (fresh) args["fresh"] = "1";
        var d = await CallAsync("getDomainAlternative", args, false, ct);
        return DcvParser.Parse(d, Str(d, "domain"));
    }

    /// <summary>
    /// Lấy DCV từ CSR: gửi CSR cùng tên miền (và mã đơn, phương thức nếu có),
    /// nhận lại thử thách xác thực trong một lần gọi.
    /// </summary>
    public async Task<List<DcvChallenge>> GetDcvFromCsrAsync(string csrPem, string domain, string? order = null,
                                                             string? method = null, CancellationToken ct = default)
    {
        // Sent as a POST, so the cache entries for the given order, or the whole cache when no
        // order is given, are cleared first.
        var args = new Dictionary<string, string> { ["csr"] = csrPem, ["domain"] = domain };
        if (!string.IsNullOrWhiteSpace(order)) args["order"] = order!;
        if (!string.IsNullOrWhiteSpace(method)) args["method"] = method!;
        var d = await CallAsync("getDcvFromCsr", args, true, ct);
        return DcvParser.Parse(d, Str(d, "domain"));
    }

    /// <summary>Đổi phương thức xác thực của đơn.</summary>
    public async Task<string> ChangeValidationAsync(string order, string method, string? domain = null,
                                                    string? approverEmail = null, CancellationToken ct = default)
    {
        // Returns only the server's message; failures arrive as SeldaDexApiException from
        // CallAsync.
        var args = new Dictionary<string, string> { ["order"] = order, ["method"] = method };
        if (!string.IsNullOrWhiteSpace(domain)) args["domain"] = domain!;
        if (!string.IsNullOrWhiteSpace(approverEmail)) args["approver_email"] = approverEmail!;
        var d = await CallAsync("changeValidation", args, true, ct);
        return Str(d, "message");
    }

    // ===================== Khác =====================

    public Task<List<CustomerInfo>> GetCustomersAsync(CancellationToken ct = default)
        => NhoTamAsync("khachhang", GiayNhoDanhMuc, () => GetCustomersCoreAsync(ct));
    /// <summary>
    /// Cached under a fixed key for GiayNhoDanhMuc seconds. It is cleared only by a blank
    /// XoaNhoTam, which POSTs without an order argument also trigger.
    /// </summary>
    private async Task<List<CustomerInfo>> GetCustomersCoreAsync(CancellationToken ct = default)
    {
        var list = new List<CustomerInfo>();
        var d = await CallAsync("getCustomers", null, false, ct);
        if (!d.TryGetProperty("customers", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in arr.EnumerateArray())
            list.Add(new CustomerInfo
            {
                Id = Int(c, "id"),
                Name = Str(c, "name"),
                Company = Str(c, "company"),
                Email = Str(c, "email"),
                Phone = Str(c, "phone"),
                IsMe = Bool(c, "is_me"),
            });
        return list;
    }

    public Task<SanStatusList> GetSanStatusAsync(string order, CancellationToken ct = default)
        => NhoTamAsync($"san|{order}", GiayNho, () => GetSanStatusCoreAsync(order, ct));
    /// <summary>
    /// Each SAN entry carries a numeric status plus its text; the totals come from the top-level
    /// fields.
    /// </summary>
    private async Task<SanStatusList> GetSanStatusCoreAsync(string order, CancellationToken ct)
    {
        var d = await CallAsync("getSanStatus", new Dictionary<string, string> { ["order"] = order }, false, ct);
        var list = new List<SanStatus>();
        if (d.TryGetProperty("san", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray())
                list.Add(new SanStatus
                {
                    Domain = Str(s, "domain"),
                    DcvMethod = Str(s, "dcv_method"),
                    DcvMethodRaw = Str(s, "dcv_method_raw"),
                    Status = Int(s, "status"),
                    StatusText = Str(s, "status_text"),
                    Description = Str(s, "description"),
                });
        return new SanStatusList
        {
            OrderId = Str(d, "order_id"),
            Domain = Str(d, "domain"),
            Total = Int(d, "total"),
            Validated = Int(d, "validated"),
            Pending = Int(d, "pending"),
            San = list,
        };
    }

    public Task<List<CertVersion>> GetCertVersionsAsync(string order, bool layTep = false, CancellationToken ct = default)
        => NhoTamAsync($"bancap|{order}|{layTep}", GiayNho, () => GetCertVersionsCoreAsync(order, layTep, ct));
    /// <summary>
    /// The cache key includes layTep, so results with and without files are cached separately, and
    /// XoaNhoTam(order) removes both.
    /// </summary>
    private async Task<List<CertVersion>> GetCertVersionsCoreAsync(string order, bool layTep, CancellationToken ct)

    {
        var list = new List<CertVersion>();
        var args = new Dictionary<string, string> { ["order"] = order };
        if (layTep) args["files"] = "1";
        var d = await CallAsync("getCertVersions", args, false, ct);
        if (!d.TryGetProperty("versions", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        // Issued is true unless "issued" is literally false, so a missing field also counts as
        // issued.
        foreach (var v in arr.EnumerateArray())
            list.Add(new CertVersion
            {
                Version = Int(v, "version"),
                Serial = Str(v, "serial"),
                Thumbprint = Str(v, "thumbprint"),
                CommonName = Str(v, "common_name"),
                San = StrList(v, "san"),
                Issuer = Str(v, "issuer"),
                ValidFrom = Date(v, "valid_from"),
                ValidTill = Date(v, "valid_till"),
                DaysLeft = Int(v, "days_left"),
                Expired = Bool(v, "expired"),
                Current = Bool(v, "current"),
                Status = Str(v, "status"),
                CaOrderId = Str(v, "ca_order_id"),
                Issued = !v.TryGetProperty("issued", out var iss) || iss.ValueKind != JsonValueKind.False,
                Csr = Str(v, "csr"),
                Key = Str(v, "key"),
                Crt = Str(v, "crt"),
                Ca = Str(v, "ca"),
            });
        return list;
    }

    /// <summary>
    /// When there is no message, it reports acceptance if "rechecked" is true, and otherwise
    /// returns "description".
    /// </summary>
    public async Task<string> RecheckDomainAsync(string order, string? domain = null, CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["order"] = order };
        if (!string.IsNullOrWhiteSpace(domain)) args["domain"] = domain!;
        var d = await CallAsync("recheckDomain", args, true, ct);
        var msg = Str(d, "message");
        if (string.IsNullOrWhiteSpace(msg)) msg = Bool(d, "rechecked") ? "Nhà cung cấp đã nhận yêu cầu." : Str(d, "description");
        return msg;
    }

    /// <summary>
    /// Returns the "resent" flag and message; Bool gives false when "resent" is missing.
    /// </summary>
    public async Task<(bool ok, string msg)> ResendValidationAsync(string order, string san, CancellationToken ct = default)
    {
        var d = await CallAsync("resendValidation", new Dictionary<string, string> { ["order"] = order, ["san"] = san }, true, ct);
        return (Bool(d, "resent"), Str(d, "message"));
    }

    /// <summary>
    /// The error text comes from "error_message", or from "error_description" when that is blank.
    /// </summary>
    public async Task<(bool ok, string error)> ResendEmailAsync(string order, CancellationToken ct = default)
    {
        var d = await CallAsync("resendEmail", new Dictionary<string, string> { ["order"] = order }, true, ct);
        var err = Str(d, "error_message");
        if (string.IsNullOrWhiteSpace(err)) err = Str(d, "error_description");
        return (Bool(d, "resent"), err);
    }

    /// <summary>
    /// Changes the method for a single SAN using the changeValidationMethod action, unlike
    /// ChangeValidationAsync, which works on the whole order.
    /// </summary>
    public async Task<(bool ok, string msg)> ChangeSanValidationAsync(string order, string san, string method, CancellationToken ct = default)
    {
        var d = await CallAsync("changeValidationMethod", new Dictionary<string, string>
        {
            ["order"] = order,
            ["san"] = san,
            ["method"] = method,
        }, true, ct);
        return (Bool(d, "changed"), Str(d, "message"));
    }

    public async Task<OrderDetail> ReissueOrderAsync(string order, string csr, IEnumerable<string>? san,
                                                     string dcvMethod, string? approverEmail = null,
                                                     CancellationToken ct = default)
    {
        // A blank CSR sends generate_csr=1 instead of a CSR. Blank SAN entries are dropped, and if
        // none remain, "san" is left out.
        var args = new Dictionary<string, string> { ["order"] = order, ["dcv_method"] = dcvMethod };
        if (!string.IsNullOrWhiteSpace(csr)) args["csr"] = csr;
        else args["generate_csr"] = "1";
        var sanList = san?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (sanList is { Count: > 0 }) args["san"] = string.Join(",", sanList);
        if (!string.IsNullOrWhiteSpace(approverEmail)) args["approver_email"] = approverEmail!;
        var d = await CallAsync("reissueOrder", args, true, ct);
        return ParseDetail(d);
    }

    public async Task<OrderDetail> RenewOrderAsync(string order, int periodYears, string dcvMethod = "http", CancellationToken ct = default)
    {
        // The period is sent as a number of years, and the DCV method defaults to "http".
        var args = new Dictionary<string, string> { ["order"] = order, ["period"] = periodYears.ToString(), ["dcv_method"] = dcvMethod };
        var d = await CallAsync("renewOrder", args, true, ct);
        return ParseDetail(d);
    }

    public async Task<string> PayOrderAsync(string order, CancellationToken ct = default)
    {
        // Returns only the server message; a failed payment surfaces as an exception from
        // CallAsync.
        var d = await CallAsync("payOrder", new Dictionary<string, string> { ["order"] = order }, true, ct);
        return Str(d, "message");
    }

    /// <summary>
    /// Lấy nội dung chứng chỉ (crt, ca, key) từ chi tiết đơn.
    /// Tải file chứng chỉ thì dùng <see cref="DownloadCertFileAsync"/>.
    /// </summary>
    public async Task<CertFiles> GetCertAsync(string order, CancellationToken ct = default)
    {
        // Reads through the cached details, so the certificate data can be up to GiayNho seconds
        // old.
        var detail = await GetOrderDetailsAsync(order, ct);
        return new CertFiles { Crt = detail.Crt, Ca = detail.Ca, Key = detail.Key };
    }

    /// <summary>Tải file chứng chỉ đã phát hành (zip / pem / der), trả về binary.</summary>
    public async Task<byte[]> DownloadCertFileAsync(string order, string format = "zip", string? pfxPass = null, CancellationToken ct = default)
    {
        // Goes around CallAsync: it has no retries, no JSON envelope check, no order auto-fill, no
        // key check and no cache clearing. Any 2xx body is returned as raw bytes, and it always
        // uses the normal client and its timeout.
        var key = _cfg.ApiKey;
        var args = new Dictionary<string, string> { ["order"] = order, ["format"] = format };
        if (!string.IsNullOrWhiteSpace(pfxPass)) args["pfxpass"] = pfxPass!;
        // PIN mode adds every configured PIN, as CallAsync does, but no order is filled in
        // automatically.
        if (_cfg.DungPinDon) args["pin"] = string.Join(",", _cfg.OrderPins);
        // Cùng hạn mức giờ và khoảng cách giữa hai request như CallAsync.
        await ChoHanMucGioAsync("getCert", ct);
        await _gate.WaitAsync(ct);
        try
        {
            var cho = MinInterval - (DateTime.UtcNow - _lastCall);
            if (cho > TimeSpan.Zero) await Task.Delay(cho, ct);
            _lastCall = DateTime.UtcNow;
        }
        finally { _gate.Release(); }
        using var req = BuildRequest("getCert", args, false, key);
        // Both the request and the response are disposed when the method returns.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new SeldaDexApiException($"Tải chứng chỉ thất bại (HTTP {(int)resp.StatusCode}).", "GETCERT", (int)resp.StatusCode);
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<List<string>> GetOrderLogsAsync(string order, int rows = 20, CancellationToken ct = default)
    {
        // Each line is built as date, a space, then content with the note appended directly; blank
        // parts are trimmed, so an empty date gives just the content.
        var d = await CallAsync("getOrderLogs", new Dictionary<string, string>
        {
            ["order"] = order,
            ["rows"] = rows.ToString(),
        }, false, ct);
        var list = new List<string>();
        if (d.TryGetProperty("list", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                list.Add((Str(e, "date") + " " + Str(e, "content") + Str(e, "note")).Trim());
        return list;
    }

    // ===================== Sản phẩm & đặt đơn mới =====================

    /// <summary>Lấy toàn bộ sản phẩm và giá từng thời hạn.</summary>
    public Task<List<ProductOffer>> GetProductsAsync(CancellationToken ct = default)
        => NhoTamAsync("sanpham", GiayNhoDanhMuc, () => GetProductsCoreAsync(ct));
    /// <summary>
    /// The SAN price comes from prices.san and falls back to san.price when that is 0. SAN counts
    /// come from the "san" object's included and max fields, or from the flat "san" and "san_max"
    /// fields when "san" is not an object.
    /// </summary>
    private async Task<List<ProductOffer>> GetProductsCoreAsync(CancellationToken ct = default)
    {
        var list = new List<ProductOffer>();
        var d = await CallAsync("getProducts", null, false, ct);
        if (!d.TryGetProperty("list", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var p in arr.EnumerateArray())
        {
            var periods = new List<PeriodPrice>();
            long sanPrice = 0, subPrice = 0;
            if (p.TryGetProperty("prices", out var prices) && prices.ValueKind == JsonValueKind.Object)
            {
                if (prices.TryGetProperty("periods", out var ps) && ps.ValueKind == JsonValueKind.Array)
                    foreach (var pr in ps.EnumerateArray())
                        periods.Add(new PeriodPrice
                        {
                            Period = Int(pr, "period"),
                            Months = Int(pr, "months"),
                            Price = Long(pr, "price"),
                            Formatted = Str(pr, "formatted"),
                        });
                sanPrice = Long(prices, "san");
                subPrice = Long(prices, "subsan");
            }
            int sanIncluded = 0, sanMax = 0;
            if (p.TryGetProperty("san", out var sn) && sn.ValueKind == JsonValueKind.Object)
            {
                sanIncluded = Int(sn, "included");
                sanMax = Int(sn, "max");
                if (sanPrice == 0) sanPrice = Long(sn, "price");
            }
            else
            {
                sanIncluded = Int(p, "san");
                sanMax = Int(p, "san_max");
            }
            list.Add(new ProductOffer
            {
                Id = Int(p, "product"),
                Code = Str(p, "code"),
                Name = Str(p, "name"),
                Brand = Str(p, "brand"),
                Type = Str(p, "type"),
                Validation = Str(p, "validation"),
                IssueTime = Str(p, "issue_time"),
                Warranty = Str(p, "warranty"),
                Reissue = Bool(p, "reissue"),
                SanIncluded = sanIncluded,
                SanMax = sanMax,
                SanPrice = sanPrice,
                SubSanPrice = subPrice,
                Periods = periods,
            });
        }
        return list;
    }

    /// <summary>Tính giá cho một đơn trước khi đặt: trả về (số đồng, chuỗi hiển thị có "đ"). Gọi khi người dùng đổi cấu hình.</summary>
    public async Task<(long dong, string hienThi)> GetPriceAsync(int product, int periodYears, int san = 0, int subsan = 0,
                                                              int quantity = 1, CancellationToken ct = default)
    {
        // san, subsan and quantity are always sent, even when they are 0.
        var args = new Dictionary<string, string>
        {
            ["product"] = product.ToString(),
            ["period"] = periodYears.ToString(),
            ["san"] = san.ToString(),
            ["subsan"] = subsan.ToString(),
            ["quantity"] = quantity.ToString(),
        };
        var d = await CallAsync("getPrice", args, false, ct);
        long total = Long(d, "total");
        // Falls back to "price" when "total" is missing or 0.
        if (total == 0) total = Long(d, "price");
        var formatted = Str(d, "formatted");
        // When no formatted text is returned, the amount is formatted with the current culture
        // plus "đ"; under en-US, 1500000 becomes "1,500,000đ".
        if (string.IsNullOrWhiteSpace(formatted)) formatted = total.ToString("N0") + "đ";
        return (total, formatted);
    }

    /// <summary>Đặt đơn mới — chưa có CSR. Trả về mã đơn (order_id) cần truyền cho ActivateOrderAsync.</summary>
    public async Task<string> CreateOrderAsync(PurchaseRequest req, CancellationToken ct = default)
    {
        // Quantity is fixed at 1, and payment defaults to "sodu". The customer is sent only when
        // it is positive.
        var args = new Dictionary<string, string>
        {
            ["product"] = req.Product.Id.ToString(),
            ["period"] = req.PeriodYears.ToString(),
            ["quantity"] = "1",
            ["san"] = req.SanPaidCount.ToString(),
            ["subsan"] = req.SubSanCount.ToString(),
            ["payment"] = string.IsNullOrWhiteSpace(req.PaymentMethod) ? "sodu" : req.PaymentMethod,
        };
        if (req.Customer > 0) args["customer"] = req.Customer.ToString();
        var d = await CallAsync("createOrder", args, true, ct);
        var id = Str(d, "order_id");
        if (string.IsNullOrWhiteSpace(id))
        {
            int soDon = Int(d, "order");
            // With no order_id, the id is built from the number: order 123 gives "M0123".
            if (soDon > 0) id = "M0" + soDon;
        }
        // Có thể trả về mảng orders.
        if (string.IsNullOrWhiteSpace(id) && d.TryGetProperty("orders", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var o in arr.EnumerateArray()) { id = Str(o, "order_id"); if (!string.IsNullOrWhiteSpace(id)) break; }
        // Because this is a POST, the order may already exist on the server even when this
        // exception is thrown.
        if (string.IsNullOrWhiteSpace(id))
            throw new SeldaDexApiException("SeldaDex không trả về mã đơn sau khi tạo.", "NO_ORDER_ID");
        return id!;
    }

    /// <summary>
    /// Kích hoạt đơn vừa tạo bằng CSR của agent: gửi CSR, phương thức xác thực, SAN
    /// cùng hồ sơ liên hệ (và thông tin tổ chức nếu sản phẩm cần).
    /// </summary>
    public async Task<OrderDetail> ActivateOrderAsync(string order, string csr, PurchaseRequest req, CancellationToken ct = default)
    {
        // webserver_type and signature_hash are always sent as fixed values. Admin fields are
        // written first, then tech, then organization, so a later key overwrites an earlier one
        // with the same name.
        var args = new Dictionary<string, string>
        {
            ["order"] = order,
            ["csr"] = csr,
            ["dcv_method"] = req.DcvMethod,
            ["webserver_type"] = "-1",
            ["signature_hash"] = "SHA2",
        };
        if (req.San.Count > 0) args["san"] = string.Join(",", req.San);
        if (!string.IsNullOrWhiteSpace(req.ApproverEmail)) args["approver_email"] = req.ApproverEmail!;

        if (!string.IsNullOrWhiteSpace(req.RootCa)) args["rootca"] = req.RootCa!;

        // Hồ sơ admin_ và tech_ (tech không hợp lệ thì dùng lại hồ sơ admin).
        foreach (var kv in req.Admin.ToArgs("admin_")) args[kv.Key] = kv.Value;
        // When the tech profile is not valid, the admin profile is sent again under the "tech_"
        // prefix.
        foreach (var kv in (req.Tech.IsValid ? req.Tech : req.Admin).ToArgs("tech_")) args[kv.Key] = kv.Value;

        // Sản phẩm cần thông tin tổ chức: trường nào trống thì lấy từ hồ sơ admin.
        if (req.Product.NeedsOrganization)
        {
            var org = req.Organization;
            // The organization name comes first from OrganizationName, then from the admin
            // profile. Each other blank organization field is copied from the admin profile.
            if (string.IsNullOrWhiteSpace(org.Name))
                org.Name = string.IsNullOrWhiteSpace(req.OrganizationName) ? req.Admin.Organization : req.OrganizationName;
            if (string.IsNullOrWhiteSpace(org.AddressLine1)) org.AddressLine1 = req.Admin.AddressLine1;
            if (string.IsNullOrWhiteSpace(org.City)) org.City = req.Admin.City;
            if (string.IsNullOrWhiteSpace(org.Region)) org.Region = req.Admin.Region;
            if (string.IsNullOrWhiteSpace(org.PostalCode)) org.PostalCode = req.Admin.PostalCode;
            if (string.IsNullOrWhiteSpace(org.Phone)) org.Phone = req.Admin.Phone;
            if (string.IsNullOrWhiteSpace(org.Country)) org.Country = req.Admin.Country;
            foreach (var kv in org.ToArgs()) args[kv.Key] = kv.Value;
        }

        var d = await CallAsync("activateOrder", args, true, ct);
        return ParseDetail(d);
    }

    /// <summary>Danh sách email người nhận xác thực cho một tên miền — chọn để đặt <c>approver_email</c> rồi gọi <see cref="ChangeValidationAsync"/> với method=email.</summary>
    public async Task<List<string>> GetDomainEmailsAsync(string order, string? domain = null, CancellationToken ct = default)
    {
        // Reads "emails" first and falls back to "list" when that is empty; it is not cached.
        var args = new Dictionary<string, string> { ["order"] = order };
        if (!string.IsNullOrWhiteSpace(domain)) args["domain"] = domain!;
        var d = await CallAsync("getDomainEmails", args, false, ct);
        var list = StrList(d, "emails");
        if (list.Count == 0) list = StrList(d, "list");
        return list;
    }

    /// <summary>Gọi thô một action bất kỳ, trả nguyên "data" — dùng cho màn Debug.</summary>
    public Task<JsonElement> DebugCallAsync(string action, IDictionary<string, string>? args, CancellationToken ct = default)
        => CallAsync(action, args, true, ct, dai: true);

    /// <summary>
    /// Disposes both clients and the gate. A handler passed to the constructor is disposed only
    /// through _http, so any call made after this fails.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _httpDai.Dispose();
        _gate.Dispose();
    }
}
