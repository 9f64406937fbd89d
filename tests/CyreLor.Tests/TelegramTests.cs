/*
 * Tests TelegramNotifier against the StubServer's Telegram endpoints, reading back what was sent
 * through a test-only endpoint keyed by the bot token. TinDaGui and Token are also used by
 * ServiceTests to watch bot replies.
 */
using System.Text.Json;
using CyreLor.Core.Notify;

namespace CyreLor.Tests;

public class TelegramTests : IDisposable
{
    internal const string Token = "123456:demo-bot-token";
    private readonly StubServer _stub = new();
    public void Dispose() => _stub.Dispose();

    /// <summary>
    /// Returns the text of each message the StubServer recorded for the chat, in the order of its
    /// result array.
    /// </summary>
    internal static List<string> TinDaGui(StubServer stub, string chatId)
    {
        using var doc = JsonDocument.Parse(stub.Get($"/_telegram/{Token}/sent?chat_id={chatId}"));
        return doc.RootElement.GetProperty("result").EnumerateArray().Select(m => m.GetProperty("text").GetString()!).ToList();
    }

    [Fact]
    public async Task NotifyAsync_GuiKhiBat_KhongGuiKhiTatHoacTatBaoThanhCong()
    {
        var cfg = _stub.Config();
        cfg.TelegramToken = Token;
        cfg.Current.Telegram.ChatId = "7001";
        var tg = new TelegramNotifier(cfg);

        Assert.False(await tg.NotifyAsync("Tắt", "không gửi", false));
        cfg.Current.Telegram.Enabled = true;
        Assert.True(await tg.NotifyAsync("Đã cài chứng chỉ a.vn", "Đơn M1 <x>", true));
        // Turning off NotifySuccess suppresses only calls with success true. The failure notice on
        // the next line is still sent, so two messages are recorded in total.
        cfg.Current.Telegram.NotifySuccess = false;
        Assert.False(await tg.NotifyAsync("Thành công", "không gửi", true));
        Assert.True(await tg.NotifyAsync("Cần tự xác thực", "lỗi", false));

        var tin = TinDaGui(_stub, "7001");
        Assert.Equal(2, tin.Count);
        Assert.Contains("<b>Đã cài chứng chỉ a.vn</b>", tin[0]);
        // The title is wrapped in bold tags, while angle brackets in the body are HTML-escaped.
        Assert.Contains("Đơn M1 &lt;x&gt;", tin[0]);
        Assert.Contains("Cần tự xác thực", tin[1]);
    }

    [Fact]
    public async Task TestBot_VaChoChatDauTien()
    {
        var cfg = _stub.Config();
        cfg.TelegramToken = Token;
        var tg = new TelegramNotifier(cfg);
        var (ok, msg) = await tg.TestBotAsync();
        Assert.True(ok);
        Assert.Equal("Bot hợp lệ: @seldadex_demo_bot", msg);

        Assert.Null(await tg.WaitForChatAsync(TimeSpan.FromSeconds(1)));
        // A /start message from a group gives WaitForChatAsync the chat id and title.
        _stub.Post($"/_telegram/{Token}/say", new() { ["chat_id"] = "-100200", ["title"] = "Nhóm Kỹ thuật", ["text"] = "/start" });
        var chat = await tg.WaitForChatAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(chat);
        Assert.Equal("-100200", chat!.Id);
        Assert.Equal("Nhóm Kỹ thuật", chat.Title);

        // The token is read from the config on each call, so the same notifier now fails
        // authorization.
        cfg.TelegramToken = "999:sai";
        (ok, msg) = await tg.TestBotAsync();
        Assert.False(ok);
        Assert.Contains("Unauthorized", msg);
    }
}
