using System.Text.Json;
using CyreLor.Core.Config;

namespace CyreLor.Core.Notify;

/// <summary>Chat Telegram mà bot vừa nhận tin (để ghép chat chính).</summary>
public sealed record TelegramChat(string Id, string Title);

/// <summary>Gửi thông báo qua Telegram Bot API (địa chỉ theo cấu hình Telegram.ApiUrl, token trong ConfigStore).</summary>
public sealed class TelegramNotifier
{
    private readonly ConfigStore _cfg;
    /// <summary>
    /// Must exceed the long-poll wait of up to 20 s used by WaitForChatAsync, so the client does
    /// not time out while Telegram holds the request open.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(70) };

    public TelegramNotifier(ConfigStore cfg) { _cfg = cfg; }

    /// <summary>
    /// Telegram.ApiUrl carries a "{token}" placeholder and must end where the method name is
    /// appended. The token is trimmed so pasted whitespace does not break the path.
    /// </summary>
    private string Url(string method) => _cfg.Current.Telegram.ApiUrl.Replace("{token}", _cfg.TelegramToken.Trim()) + method;

    private async Task<JsonElement> GoiAsync(string method, Dictionary<string, string>? form, CancellationToken ct)
    {
        using var resp = form is null
            ? await _http.GetAsync(Url(method), ct)
            : await _http.PostAsync(Url(method), new FormUrlEncodedContent(form), ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // A non-JSON body makes Parse throw, and callers treat that like any other failure.
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Telegram reports failure through "ok" even with an HTTP error status. The message
        // prefers "description" and falls back to the status code.
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException(root.TryGetProperty("description", out var d) ? d.GetString() : $"HTTP {(int)resp.StatusCode}");
        // Clone detaches the result from the JsonDocument, which is disposed when this method
        // returns.
        return root.GetProperty("result").Clone();
    }

    /// <summary>Gửi thông báo tới chat chính khi Telegram bật; thông báo thành công chỉ gửi khi bật NotifySuccess.</summary>
    public async Task<bool> NotifyAsync(string title, string body, bool success, CancellationToken ct = default)
    {
        var tg = _cfg.Current.Telegram;
        if (!tg.Enabled || string.IsNullOrWhiteSpace(_cfg.TelegramToken) || string.IsNullOrWhiteSpace(tg.ChatId)) return false;
        if (success && !tg.NotifySuccess) return false;
        // Escaping happens before the bold tags are added, so only these tags reach Telegram's
        // HTML parser.
        var text = (success ? "✅ " : "⚠\uFE0F ") + "<b>" + Esc(title) + "</b>\n" + Esc(body ?? "");
        return await SendToAsync(tg.ChatId, text, ct);
    }

    /// <summary>Cắt còn <paramref name="n"/> ký tự mà không tách đôi thực thể (&amp;lt;) hay cặp surrogate (emoji).</summary>
    private static string Cat(string s, int n)
    {
        // Precondition: n < s.Length. If s[n] is a low surrogate, s[n-1] is its high half, so the
        // cut moves back one to keep the pair together.
        if (char.IsLowSurrogate(s[n])) n--;
        // Looks back at most 10 characters before the cut. An '&' with no ';' before the cut is a
        // split entity and is dropped. Example: n = 4000, '&' at 3997 and ';' at 4001 gives n =
        // 3997.
        var amp = s.LastIndexOf('&', n - 1, Math.Min(n, 10));
        if (amp >= 0 && s.IndexOf(';', amp, n - amp) < 0) n = amp;
        return s.Substring(0, n);
    }

    /// <summary>
    /// '&amp;' must be replaced first, otherwise the '&amp;' of the later "&amp;lt;" and "&amp;gt;"
    /// would be escaped again.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Gửi một tin (HTML) tới chat bất kỳ.</summary>
    public async Task<bool> SendToAsync(string chatId, string html, CancellationToken ct)
    {
        try
        {
            await GoiAsync("sendMessage", new Dictionary<string, string>
            {
                ["chat_id"] = chatId, ["text"] = html.Length > 4000 ? Cat(html, 4000) : html, ["parse_mode"] = "HTML",
                ["disable_web_page_preview"] = "true",
            }, ct);
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Warn($"Không gửi được tin Telegram tới {chatId}: {ex.Message}", "telegram");
            return false;
        }
    }

    public async Task<(bool, string)> TestBotAsync()
    {
        if (string.IsNullOrWhiteSpace(_cfg.TelegramToken)) return (false, "Chưa nhập token bot Telegram.");
        try
        {
            var me = await GoiAsync("getMe", null, default);
            return (true, "Bot hợp lệ: @" + (me.TryGetProperty("username", out var u) ? u.GetString() : "?"));
        }
        catch (Exception ex) { return (false, "Token bot không dùng được: " + ex.Message); }
    }

    /// <summary>Chờ tin nhắn đầu tiên gửi tới bot và trả chat đó; hết giờ thì null.</summary>
    public async Task<TelegramChat?> WaitForChatAsync(TimeSpan timeout)
    {
        var han = DateTime.UtcNow + timeout;
        long offset = 0;
        while (DateTime.UtcNow < han)
        {
            int cho = (int)Math.Max(1, Math.Min(20, (han - DateTime.UtcNow).TotalSeconds));
            // Each wait lasts 1 to 20 s, capped by the time left. offset = last update_id + 1
            // tells Telegram that earlier updates have been read.
            var r = await GoiAsync($"getUpdates?timeout={cho}" + (offset > 0 ? "&offset=" + offset : ""), null, default);
            foreach (var u in r.EnumerateArray())
            {
                // The offset advances even for updates without a message, so they are not returned
                // again.
                offset = u.GetProperty("update_id").GetInt64() + 1;
                if (!u.TryGetProperty("message", out var m) || !m.TryGetProperty("chat", out var c)) continue;
                // Confirms the update so a later getUpdates does not return this message again.
                await GoiAsync("getUpdates?timeout=0&offset=" + offset, null, default);   // xác nhận đã đọc
                string S(string n) => c.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
                // Name order: group title, then the person's first and last name, then username.
                var title = S("title").Length > 0 ? S("title") : (S("first_name") + " " + S("last_name")).Trim();
                return new TelegramChat(c.GetProperty("id").ToString(), title.Length > 0 ? title : S("username"));
            }
        }
        // Errors from getUpdates are not caught here and end the wait with an exception.
        return null;
    }
}
