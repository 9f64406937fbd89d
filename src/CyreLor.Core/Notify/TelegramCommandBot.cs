/*
 * Runs a Telegram long-poll loop that reads bot messages and decides for each chat whether to pair
 * it, reject it, or run its command, then replies through the notifier. RunAsync calls
 * PollOnceAsync repeatedly while the bot is enabled. PollOnceAsync fetches getUpdates, moves
 * _offset past each update, and sends the text through TryPair, IsAllowed and the AllowCommands
 * gate before it reaches HandleAsync. HandleAsync maps English and Vietnamese command aliases to
 * handlers that look up AgentEngine items by order ID or domain. Settings are read live from
 * ConfigStore.Current at each check, and changes to pairing or allowed chats are written back with
 * Save.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;

namespace CyreLor.Core.Notify;

/// <summary>
/// Nhận lệnh quản lý chứng chỉ qua Telegram (long-poll getUpdates). Chỉ chấp nhận tin nhắn từ
/// chat ID trong cấu hình; agent không lắng nghe cổng nào, nên không mở thêm lỗ hổng nào.
/// </summary>
public sealed class TelegramCommandBot
{
    private readonly ConfigStore _cfg;
    private readonly AgentEngine _engine;
    private readonly TelegramNotifier _notifier;
    /// <summary>
    /// The 70-second client timeout is longer than the 30-second long-poll timeout in the
    /// getUpdates URL, so a request the server holds open normally returns before the client gives
    /// up.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(70) };
    /// <summary>
    /// Holds the next update_id to request, set to the last seen id plus one. It is kept only in
    /// memory and starts at 0, so the first poll after startup omits the offset parameter.
    /// </summary>
    private long _offset;

    public TelegramCommandBot(ConfigStore cfg, AgentEngine engine, TelegramNotifier notifier)
    {
        _cfg = cfg;
        _engine = engine;
        _notifier = notifier;
    }

    private string Token => _cfg.TelegramToken;

    /// <summary>
    /// Checked on every loop pass, so turning the bot on or off, or setting the token, takes effect
    /// without a restart.
    /// </summary>
    private bool Enabled => _cfg.Current.Telegram.Enabled && !string.IsNullOrWhiteSpace(Token);

    /// <summary>Chat được phép ra lệnh: chat chính hoặc danh sách bổ sung.</summary>
    private bool IsAllowed(string chatId)
    {
        var tg = _cfg.Current.Telegram;
        // The main ChatId is compared exactly and a blank main chat never matches. Entries in
        // AllowedChatIds are trimmed before they are compared.
        if (!string.IsNullOrWhiteSpace(tg.ChatId) && tg.ChatId == chatId) return true;
        return tg.AllowedChatIds.Any(x => x.Trim() == chatId);
    }

    /// <summary>Chat đầu tiên nhắn cho bot trở thành chat chính.</summary>
    private bool TryPair(string chatId, string who)
    {
        var tg = _cfg.Current.Telegram;
        // Pairing happens only when AutoPair is on and no main chat is set yet. Once the first
        // chat's ID is saved, every later chat fails this check.
        if (!tg.AutoPair || !string.IsNullOrWhiteSpace(tg.ChatId)) return false;
        tg.ChatId = chatId;
        _cfg.Save();
        AppLog.Info($"Đã nhận chat Telegram {chatId} ({who}) làm chat chính.", "tgbot");
        return true;
    }

    /// <summary>Vòng lặp nền: lấy tin nhắn và trả lời lệnh.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        AppLog.Info("Bot lệnh Telegram sẵn sàng (bật trong Cấu hình → Telegram).", "tgbot");
        // A disabled bot waits 30 s and skips the poll delay. A failed poll is logged at debug
        // level, waits 15 s, and then also takes the normal delay below. A cancelled token during
        // the catch or poll delays throws out of the method instead of breaking.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!Enabled) { await Task.Delay(TimeSpan.FromSeconds(30), ct); continue; }
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                AppLog.Debug("Bot lệnh lỗi: " + ex.Message, "tgbot");
                await Task.Delay(TimeSpan.FromSeconds(15), ct);
            }
            // PollSeconds is clamped to at least 3 seconds: 0 gives 3 s, 10 gives 10 s.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(3, _cfg.Current.Telegram.PollSeconds)), ct);
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        // ApiUrl is a template with a {token} placeholder, and "getUpdates" is appended straight
        // after it. Each call fetches at most 20 updates and holds the connection for up to 30 s.
        var url = _cfg.Current.Telegram.ApiUrl.Replace("{token}", Token) + "getUpdates?timeout=30&limit=20"
                  + (_offset > 0 ? "&offset=" + _offset : "");
        var json = await _http.GetStringAsync(url, ct);
        using var doc = JsonDocument.Parse(json);
        // When ok is missing or false, the batch is dropped and _offset is not moved, so the same
        // updates are requested again on the next poll.
        if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return;

        foreach (var update in doc.RootElement.GetProperty("result").EnumerateArray())
        {
            // The offset moves before any filtering, so updates without text are still
            // acknowledged. If a send fails later, this update is already acknowledged and will
            // not be fetched again.
            if (update.TryGetProperty("update_id", out var id) && id.TryGetInt64(out var uid)) _offset = uid + 1;
            if (!update.TryGetProperty("message", out var message)) continue;
            if (!message.TryGetProperty("text", out var textEl)) continue;
            var hasChat = message.TryGetProperty("chat", out var chat);
            // JsonElement.ToString returns the raw number text, including a minus sign for group
            // chats, so IDs are compared as strings against the config.
            var chatId = hasChat && chat.TryGetProperty("id", out var cid)
                ? cid.ToString() : "";
            if (string.IsNullOrWhiteSpace(chatId)) continue;

            var body = (textEl.GetString() ?? "").Trim();
            if (body.Length == 0) continue;
            // who is used only in log lines and replies.
            var who = hasChat
                ? ChatName(chat) : chatId;

            // Kết nối chat đầu tiên nhắn cho bot (bật AutoPair): gửi tin nhắn giới thiệu.
            if (TryPair(chatId, who))
            {
                await _notifier.SendToAsync(chatId,
                    $"✅ Đã kết nối máy chủ <b>{Esc(Environment.MachineName)}</b> với chat này.\n" +
                    $"Chat ID: <code>{chatId}</code>\n\n" +
                    (_cfg.Current.Telegram.AllowCommands
                        ? Help()
                        : "Thông báo sẽ gửi về đây. Muốn ra lệnh từ Telegram thì bật “Cho phép ra lệnh” trong Cấu hình → Telegram."), ct);
                continue;
            }
            // An unknown chat is told its own ID so an admin can add it. Its message body is
            // logged at warning level.
            if (!IsAllowed(chatId))
            {
                AppLog.Warn($"Bỏ qua tin nhắn từ chat lạ {chatId} ({who}): {body}", "tgbot");
                await _notifier.SendToAsync(chatId,
                    $"Chat này chưa được phép. Chat ID của bạn là <code>{chatId}</code> — "
                    + $"thêm vào Cấu hình → Telegram trên máy chủ <b>{Esc(Environment.MachineName)}</b> rồi nhắn lại.", ct);
                continue;
            }
            // When commands are off, allowed chats get a hint only for messages that start with a
            // slash. Plain text is ignored without a reply.
            if (!_cfg.Current.Telegram.AllowCommands)
            {
                if (body.StartsWith('/'))
                    await _notifier.SendToAsync(chatId,
                        $"Lệnh qua Telegram đang tắt. Bật “Cho phép ra lệnh” trong Cấu hình → Telegram trên máy chủ {Esc(Environment.MachineName)}.", ct);
                continue;
            }

            AppLog.Info($"Lệnh Telegram từ {chatId}: {body}", "tgbot");
            // The progress notice goes out before the handler is awaited. HandleAsync runs inline,
            // so the rest of the batch waits until it finishes.
            if (IsSlow(body))
                await _notifier.SendToAsync(chatId, "⏳ Đang xử lý, việc này có thể mất vài phút…", ct);
            string reply;
            // A handler exception becomes the reply text, so one failing command does not stop the
            // remaining updates in the batch.
            try { reply = await HandleAsync(body, ct); }
            catch (Exception ex) { reply = "Lỗi: " + ex.Message; }
            await _notifier.SendToAsync(chatId, reply, ct);
        }
    }

    /// <summary>
    /// This list affects only the progress notice, not dispatch, so its aliases must match the
    /// names in HandleAsync.
    /// </summary>
    private static readonly string[] SlowCommands = ["caplai", "reissue", "caidat", "install", "xacthuc", "validate", "chay", "daily", "quet", "refresh", "kiemtra", "test", "kiemtralai", "recheck"];

    /// <summary>
    /// These are the validation methods accepted as the last word of a reissue or install argument.
    /// ActAsync maps cname to dns.
    /// </summary>
    private static readonly string[] DcvMethods = ["dns", "cname", "http", "https", "email"];

    private static bool IsSlow(string body)
    {
        // Strips leading slashes, splits on spaces and '@', and lowercases the first token. For
        // example, "/Quet@bot now" becomes "quet".
        var cmd = (body.TrimStart('/').Split([' ', '@'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").ToLowerInvariant();
        return SlowCommands.Contains(cmd);
    }

    /// <summary>
    /// Escapes only &amp;, &lt; and &gt;, for values placed inside replies that use HTML tags.
    /// Quotes are left as they are.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private static string ChatName(JsonElement chat)
    {
        // Group and channel chats have a title. Private chats fall back to first name, last name
        // and @username joined with spaces, so {first_name:"X", username:"y"} gives "X @y" and no
        // fields give "?".
        if (chat.TryGetProperty("title", out var title)) return title.GetString() ?? "";
        var name = string.Join(" ", new[]
        {
            chat.TryGetProperty("first_name", out var f) ? f.GetString() : null,
            chat.TryGetProperty("last_name", out var l) ? l.GetString() : null,
            chat.TryGetProperty("username", out var u) ? "@" + u.GetString() : null,
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return string.IsNullOrWhiteSpace(name) ? "?" : name;
    }

    // ---------------- Xử lý lệnh ----------------
    public async Task<string> HandleAsync(string message, CancellationToken ct)
    {
        // Requires a non-blank message, because an empty split leaves no parts[0]. PollOnceAsync
        // makes sure of this by skipping empty bodies.
        var parts = message.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts[0].ToLowerInvariant().TrimStart('/');
        // The suffix is cut only when '@' is not the first character, so "@x" stays as it is and
        // falls to the unknown-command branch.
        var at = cmd.IndexOf('@'); // /command@botname
        if (at > 0) cmd = cmd[..at];
        var arg = parts.Length > 1 ? parts[1].Trim() : "";

        // Each command has an English and a Vietnamese alias. An unknown command is echoed back
        // escaped, followed by the help text.
        return cmd switch
        {
            "start" or "batdau" or "help" or "tro_giup" or "trogiup" => Help(),
            "list" or "danhsach" => await ListAsync(arg, ct),
            "status" or "trangthai" => await StatusAsync(arg, ct),
            "quet" or "refresh" => await RefreshAsync(ct),
            "caplai" or "reissue" => await ActAsync(arg, "cấp lại", ct),
            "caidat" or "install" => await ActAsync(arg, "cài đặt", ct),
            "validate" or "xacthuc" => await ValidateAsync(arg, ct),
            "test" or "kiemtra" => await TestAsync(arg, ct),
            "recheck" or "kiemtralai" => await RecheckAsync(arg, ct),
            "guilaiemail" or "resendemail" => await ResendEmailAsync(arg, ct),
            "daily" or "chay" => await DailyAsync(ct),
            "sodu" or "balance" => await BalanceAsync(ct),
            "maychu" or "server" => ServerInfo(),
            "chat" or "danhsachchat" => ChatList(),
            "themchat" or "addchat" => AddChat(arg),
            "delchat" or "xoachat" => RemoveChat(arg),
            _ => "Không hiểu lệnh <code>" + Esc(cmd) + "</code>.\n\n" + Help(),
        };
    }

    /// <summary>
    /// The help text is HTML, so angle brackets in the argument hints are written as entities to
    /// show up literally.
    /// </summary>
    private static string Help() =>
        "<b>SeldaDex Agent — lệnh quản lý</b>\n" +
        "/danhsach [từ khóa] — danh sách chứng chỉ\n" +
        "/trangthai &lt;tên miền|mã đơn&gt; — chi tiết một đơn\n" +
        "/kiemtra &lt;tên miền&gt; — kiểm tra TLS thật\n" +
        "/caplai &lt;tên miền|mã đơn&gt; [dns|http|email] — gửi cấp lại\n" +
        "/caidat &lt;tên miền|mã đơn&gt; — cài chứng chỉ mới nhất\n" +
        "/xacthuc &lt;tên miền|mã đơn&gt; — đặt lại giá trị xác thực\n" +
        "/kiemtralai &lt;tên miền|mã đơn&gt; — giục nhà cung cấp kiểm tra lại\n" +
        "/guilaiemail &lt;tên miền|mã đơn&gt; — gửi lại thư xác thực\n" +
        "/quet — quét lại danh sách đơn\n" +
        "/chay — chạy kiểm tra hàng ngày ngay\n" +
        "/sodu — số dư tài khoản\n" +
        "/maychu — thông tin máy chủ này\n" +
        "/chat, /themchat &lt;id&gt;, /xoachat &lt;id&gt; — ai được ra lệnh";

    private string ChatList()
    {
        var tg = _cfg.Current.Telegram;
        var sb = new StringBuilder("<b>Chat được phép</b>\n");
        // The main chat is always listed first, even when it is blank.
        sb.Append("• <code>").Append(tg.ChatId).Append("</code> (chính)\n");
        foreach (var x in tg.AllowedChatIds) sb.Append("• <code>").Append(Esc(x)).Append("</code>\n");
        sb.Append("\nThêm người khác: họ nhắn cho bot để lấy ID, rồi gõ <code>/themchat ID</code>.");
        return sb.ToString();
    }

    private string AddChat(string arg)
    {
        var id = arg.Trim();
        if (string.IsNullOrWhiteSpace(id)) return "Cú pháp: /themchat 123456789";
        var tg = _cfg.Current.Telegram;
        // Checking IsAllowed first keeps both the main chat and existing entries from being added
        // twice. The ID is stored trimmed but is not checked to be numeric.
        if (IsAllowed(id)) return $"Chat <code>{Esc(id)}</code> đã có quyền rồi.";
        tg.AllowedChatIds.Add(id);
        _cfg.Save();
        AppLog.Info($"Thêm chat Telegram được phép ra lệnh: {id}", "tgbot");
        return $"✅ Đã thêm <code>{Esc(id)}</code>.";
    }

    private string RemoveChat(string arg)
    {
        var id = arg.Trim();
        var tg = _cfg.Current.Telegram;
        // The main chat cannot be removed by command. RemoveAll drops every entry that matches
        // after trimming, and the config is saved only when something was removed.
        if (id == tg.ChatId) return "Không xóa được chat chính; đổi trong Cấu hình → Telegram trên máy chủ.";
        if (tg.AllowedChatIds.RemoveAll(x => x.Trim() == id) == 0)
            return $"Không có chat <code>{Esc(id)}</code> trong danh sách.";
        _cfg.Save();
        AppLog.Info($"Bỏ quyền ra lệnh của chat Telegram: {id}", "tgbot");
        return $"✅ Đã xóa <code>{Esc(id)}</code>.";
    }

    private static string ServerInfo() =>
        $"<b>{Esc(Environment.MachineName)}</b>\n" +
        $"Hệ điều hành: {Esc(Environment.OSVersion.VersionString)}\n" +
        $"Thời gian: {DateTime.Now:dd/MM/yyyy HH:mm}\n" +
        $"Dữ liệu: <code>{Esc(AppPaths.RootDir)}</code>";

    private async Task<string> RefreshAsync(CancellationToken ct)
    {
        var items = await _engine.RefreshAsync(ct);
        // Reports the total number of orders and how many of them have their domain on this
        // machine.
        return $"Đã quét lại: {items.Count} đơn, {items.Count(i => i.OnThisServer)} tên miền có trên máy này.";
    }

    private async Task<string> ListAsync(string filter, CancellationToken ct)
    {
        // Refreshes only when the cache is empty. Otherwise the list can be stale until /quet is
        // run.
        if (_engine.Items.Count == 0) await _engine.RefreshAsync(ct);
        IEnumerable<AgentItem> items = _engine.Items;
        if (!string.IsNullOrWhiteSpace(filter))
            items = items.Where(i => (i.Domain + " " + i.OrderId + " " + i.ProductName)
                .Contains(filter, StringComparison.OrdinalIgnoreCase));

        // Sorts by days left, lowest first, with unknown expiry last through int.MaxValue, and
        // shows at most 25 items.
        var list = items.OrderBy(i => i.DaysLeft ?? int.MaxValue).Take(25).ToList();
        if (list.Count == 0) return "Không có đơn nào khớp.";
        var sb = new StringBuilder("<b>Chứng chỉ trên " + Esc(Environment.MachineName) + "</b>\n");
        foreach (var i in list)
        {
            // A negative DaysLeft is shown as days since expiry, so -3 becomes "đã hết hạn 3
            // ngày".
            var left = i.DaysLeft == null ? "hạn: ?" :
                i.DaysLeft.Value < 0 ? $"đã hết hạn {-i.DaysLeft.Value} ngày" : $"còn {i.DaysLeft.Value} ngày";
            sb.Append("• <b>").Append(Esc(i.Domain)).Append("</b> — ")
              .Append(Esc(i.StatusText)).Append(", ").Append(left)
              .Append(", ").Append(Esc(i.InstallText))
              .Append(" <code>").Append(i.OrderId).Append("</code>");
            if (i.NeedsManualDcv) sb.Append(" ⚠\uFE0F cần tự xác thực");
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private async Task<AgentItem?> FindAsync(string arg, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(arg)) return null;
        if (_engine.Items.Count == 0) await _engine.RefreshAsync(ct);
        // Matches in priority order: exact order ID, then exact domain, then the first domain that
        // contains the text. Within each step, the first item in Items order wins.
        return _engine.Items.FirstOrDefault(i => i.OrderId.Equals(arg, StringComparison.OrdinalIgnoreCase))
               ?? _engine.Items.FirstOrDefault(i => i.Domain.Equals(arg, StringComparison.OrdinalIgnoreCase))
               ?? _engine.Items.FirstOrDefault(i => i.Domain.Contains(arg, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<string> StatusAsync(string arg, CancellationToken ct)
    {
        var item = await FindAsync(arg, ct);
        if (item == null) return "Không tìm thấy đơn nào khớp “" + Esc(arg) + "”.";
        // Re-fetches this one order so the details show its current state, and replaces the cached
        // copy with the result.
        item = await _engine.RefreshItemAsync(item.OrderId, ct);
        var sb = new StringBuilder();
        sb.Append("<b>").Append(Esc(item.Domain)).Append("</b> · <code>").Append(item.OrderId).Append("</code>\n");
        sb.Append("Sản phẩm: ").Append(Esc(item.ProductName)).Append('\n');
        sb.Append("Trạng thái: ").Append(Esc(item.StatusText)).Append('\n');
        sb.Append("Hết hạn: ").Append(item.ValidTill?.ToString("dd/MM/yyyy") ?? "?")
          .Append(item.DaysLeft is { } d ? $" (còn {d} ngày)" : "").Append('\n');
        if (item.NextReissue != null) sb.Append("Cấp lại dự kiến: ").Append(item.NextReissue.Value.ToString("dd/MM/yyyy")).Append('\n');
        sb.Append("Cài đặt: ").Append(Esc(item.InstallText));
        if (!string.IsNullOrWhiteSpace(item.InstalledOn)) sb.Append(" (").Append(Esc(item.InstalledOn)).Append(')');
        sb.Append('\n');
        // The SAN list is shown only when there is more than one name, and only the first 8 names
        // appear.
        if (item.San.Count > 1) sb.Append("Tên miền: ").Append(Esc(string.Join(", ", item.San.Take(8)))).Append('\n');
        if (item.NeedsManualDcv) sb.Append("⚠\uFE0F Cần tự xác thực — xem hướng dẫn trong app.\n");
        if (!string.IsNullOrWhiteSpace(item.LastError)) sb.Append("Lỗi gần nhất: ").Append(Esc(item.LastError)).Append('\n');
        return sb.ToString();
    }

    private async Task<string> ActAsync(string arg, string what, CancellationToken ct)
    {
        // Tách phương thức xác thực cuối câu: /reissue abc dns
        string? method = null;
        // A trailing method is recognised only when there are at least two tokens, so "/caplai
        // dns" treats "dns" as the search text. For example, "example.com CNAME" gives method
        // "dns" and arg "example.com".
        var toks = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length > 1 && DcvMethods.Contains(toks[^1].ToLowerInvariant()))
        {
            method = toks[^1].ToLowerInvariant();
            if (method == "cname") method = "dns";
            arg = string.Join(' ', toks[..^1]);
        }
        if (string.IsNullOrWhiteSpace(arg))
            return $"Cú pháp: <code>/{(what == "cấp lại" ? "caplai" : "caidat")} tenmien.com</code>"
                   + (what == "cấp lại" ? " [dns|http|email]\nWildcard chỉ xác thực được bằng <b>dns</b> (CNAME) hoặc email." : "")
                   + "\n\nGõ /danhsach để xem các đơn đang có.";
        var item = await FindAsync(arg, ct);
        if (item == null) return "Không tìm thấy đơn nào khớp “" + Esc(arg) + "”. Gõ /danhsach để xem danh sách.";
        // The wildcard check runs only for reissue with http or https. When no method is given,
        // null is passed on to the engine.
        if (what == "cấp lại" && (method == "http" || method == "https") && item.Domain.StartsWith("*."))
            return $"⚠\uFE0F {Esc(item.Domain)} là chứng chỉ wildcard — CA không nhận xác thực bằng tệp HTTP. Dùng <code>/caplai {Esc(item.Domain)} dns</code> hoặc email.";

        // The what text is also the action selector: any value other than "cấp lại" runs an
        // install.
        var r = what == "cấp lại"
            ? await _engine.ReissueAsync(item.OrderId, method, ct)
            : await _engine.InstallAsync(item.OrderId, ct);
        return (r.Success ? "✅ " : "⚠\uFE0F ") + what + " " + Esc(item.Domain) + ":\n" + Esc(r.Message);
    }

    private async Task<string> ValidateAsync(string arg, CancellationToken ct)
    {
        var item = await FindAsync(arg, ct);
        if (item == null) return "Không tìm thấy đơn nào khớp “" + Esc(arg) + "”.";
        var r = await _engine.ValidateAsync(item.OrderId, ct);
        var msg = (r.Success ? "✅ " : "⚠\uFE0F ") + $"Xác thực {Esc(item.Domain)}:\n" + Esc(r.Message);
        // The detail block is added only when the call fails and a detail is present.
        if (!r.Success && !string.IsNullOrWhiteSpace(r.Detail))
            msg += "\n\n<pre>" + Esc(r.Detail) + "</pre>";
        return msg;
    }

    private async Task<string> RecheckAsync(string arg, CancellationToken ct)
    {
        var item = await FindAsync(arg, ct);
        if (item == null) return "Không tìm thấy đơn nào khớp “" + Esc(arg) + "”.";
        var r = await _engine.RecheckAsync(item.OrderId, ct);
        return (r.Success ? "✅ " : "⚠\uFE0F ") + $"Kiểm tra lại {Esc(item.Domain)}:\n{Esc(r.Message)}";
    }

    private async Task<string> ResendEmailAsync(string arg, CancellationToken ct)
    {
        var item = await FindAsync(arg, ct);
        if (item == null) return "Không tìm thấy đơn nào khớp “" + Esc(arg) + "”.";
        var r = await _engine.ResendEmailAsync(item.OrderId, ct);
        return (r.Success ? "✅ " : "⚠\uFE0F ") + Esc(item.Domain) + ": " + Esc(r.Message);
    }

    private async Task<string> TestAsync(string arg, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(arg)) return "Cú pháp: /kiemtra tenmien.com";
        // Only the first word is tested as the host, always on port 443.
        var r = await Certificates.TlsTester.TestAsync(arg.Split(' ')[0], 443, ct);
        return (r.Ok ? "✅ " : "⚠\uFE0F ") + "<pre>" + Esc(r.Summary()) + "</pre>";
    }

    private async Task<string> DailyAsync(CancellationToken ct)
    {
        // Runs the full daily pass before replying. The progress notice comes from IsSlow.
        await _engine.RunDailyAsync(ct);
        return "Đã chạy xong kiểm tra hàng ngày.";
    }

    private async Task<string> BalanceAsync(CancellationToken ct)
    {
        var acc = await _engine.Api.GetAccountAsync(ct);
        return $"<b>{Esc(acc.Name)}</b> ({Esc(acc.Email)})\n" +
               $"Nhóm: {Esc(acc.GroupName)}\nSố dư: {acc.Balance:N0}đ" +
               (acc.IsAgent ? $"\nTài khoản con: {acc.Customers.Count}" : "");
    }
}
