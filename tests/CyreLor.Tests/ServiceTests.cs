/*
 * Starts the agent's chat bot and IPC server inside the test process, as the Worker would. The bot
 * test sends chat messages through the StubServer's Telegram endpoints and polls the sent-message
 * log for replies. It then checks the machine certificate store and the StubServer's data file.
 * The IPC tests check the client with no server listening and against an IpcServer on a background
 * task.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CyreLor.Core;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.Ipc;
using CyreLor.Core.Notify;
using CyreLor.Core.State;

namespace CyreLor.Tests;

public class ServiceTests
{
    /// <summary>
    /// Polls the chat's sent messages every 500 ms for up to 120 seconds, skipping the first daCo
    /// so an earlier reply with the same text cannot match, and throws TimeoutException if none
    /// appears.
    /// </summary>
    private static async Task<string> ChoTraLoiAsync(StubServer stub, string chatId, int daCo, string chua)
    {
        var han = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < han)
        {
            var tin = TelegramTests.TinDaGui(stub, chatId).Skip(daCo).FirstOrDefault(t => t.Contains(chua));
            if (tin != null) return tin;
            await Task.Delay(500);
        }
        throw new TimeoutException($"Bot không trả lời '{chua}' trong chat {chatId}.");
    }

    [Fact]
    public async Task BotLenh_DanhSach_TrangThai_CaiDat_VaChatLaBiTuChoi()
    {
        using var stub = new StubServer();
        var cfg = stub.Config(AppPaths.ConfigFile);
        cfg.TelegramToken = TelegramTests.Token;
        cfg.Current.Telegram.Enabled = true;
        cfg.Current.Telegram.ChatId = "8001";
        cfg.Current.Cert.KeyMode = KeyMode.Auto;
        cfg.Current.RootCa.TestAfterInstall = false;
        // Saved before the engine and bot are built, so both start from these settings.
        cfg.Save();
        using var cts = new CancellationTokenSource();
        // Như Worker khởi động bot.
        using var engine = new AgentEngine(cfg, new StateStore(Path.Combine(TestDir.New(), "state.json")));
        // The task is discarded, and the bot loop runs until cts is cancelled in finally.
        _ = new TelegramCommandBot(cfg, engine, engine.Telegram).RunAsync(cts.Token);
        try
        {
            void Noi(string chat, string text) => stub.Post($"/_telegram/{TelegramTests.Token}/say", new() { ["chat_id"] = chat, ["text"] = text });

            Noi("8001", "/danhsach");
            var ds = await ChoTraLoiAsync(stub, "8001", 0, "shop.example.vn");
            Assert.Contains("expiring.example.vn", ds);

            Noi("9999", "/caplai M01001");
            // A chat other than the configured 8001 is refused, and the refusal names the chat.
            Assert.Contains("Chat này chưa được phép", await ChoTraLoiAsync(stub, "9999", 0, "9999"));

            Noi("8001", "/trangthai M01003");
            // Skips one message because the /danhsach reply already contains expiring.example.vn.
            var tt = await ChoTraLoiAsync(stub, "8001", 1, "expiring.example.vn");
            Assert.Contains("Đang hoạt động", tt);

            Noi("8001", "/caidat M01001");
            var cai = await ChoTraLoiAsync(stub, "8001", 2, "M01001");
            using var my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            my.Open(OpenFlags.ReadWrite);
            var daCai = my.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.Contains("shop.example.vn")).ToList();
            // Exactly one certificate for the domain must be in the machine's personal store, and
            // the bot's reply serves as the failure message.
            Assert.True(daCai.Count == 1, cai);

            using var doc = JsonDocument.Parse(File.ReadAllText(stub.DataFile));
            var shop = doc.RootElement.GetProperty("orders").EnumerateArray().Single(o => o.GetProperty("order_id").GetString() == "M01001");
            Assert.Equal("active", shop.GetProperty("status").GetString());
            // The StubServer's data file still lists the order as active with one version.
            Assert.Equal(1, shop.GetProperty("versions").GetArrayLength());
        }
        finally { cts.Cancel(); EngineTests.GoChungChi(); }
    }

    [Fact]
    public async Task Ipc_KhongCoDichVu_TraLoiSaiNhanh()
    {
        var sw = Stopwatch.StartNew();
        Assert.False(await IpcProtocol.IsServiceAliveAsync());
        // With no service, the liveness check must fail within five seconds and a request must
        // yield null rather than hang.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), sw.Elapsed.ToString());
        Assert.Null(await IpcProtocol.SendAsync(new IpcRequest("RELOAD")));
    }

    [Fact]
    public async Task Ipc_DichVuTraLoiPingVaLenhLa()
    {
        // Như Worker dựng kênh lệnh.
        var cfg = new ConfigStore(Path.Combine(TestDir.New(), "config.json"));
        var state = new StateStore(Path.Combine(TestDir.New(), "state.json"));
        using var engine = new AgentEngine(cfg, state);
        using var cts = new CancellationTokenSource();
        _ = new CyreLor.Service.IpcServer(engine, cfg, state).RunAsync(cts.Token);
        try
        {
            Assert.True(await IpcProtocol.IsServiceAliveAsync());
            var r = await IpcProtocol.SendAsync(new IpcRequest("XOAHET"));
            Assert.False(r!.Success);
            // An unknown command still gets an answer, with Success false and a message naming it.
            Assert.Equal("Lệnh không hiểu: XOAHET", r.Message);
        }
        finally { cts.Cancel(); }
    }
}
