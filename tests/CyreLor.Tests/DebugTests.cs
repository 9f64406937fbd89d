/*
 * Drives DebugSession against the stub's debug endpoints for order M01001. The session is opened,
 * then sent a chat carrying collected data with secrets masked. Staff replies and suggestions are
 * read from the log, which returns each item only once. A result is reported and an apply window
 * is granted. A second window then takes over the session, and closing it blocks reuse. A second
 * test checks that DebugCollector returns only the sections asked for, in order, with every given
 * secret masked.
 */
using System.Text.Json;
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Config;
using CyreLor.Core.Debug;
using CyreLor.Core.Servers;

namespace CyreLor.Tests;

public class DebugTests : IDisposable
{
    private readonly StubServer _stub = new();
    public void Dispose() => _stub.Dispose();

    [Fact]
    public async Task PhienHoTro_TinKemDuLieuDaChe_DeXuat_KetQua_Dong_CuaSoThuHai()
    {
        var cfg = _stub.Config();
        var api = new SeldaDexApi(cfg);
        // A session is tied to an order id. Both windows below use M01001, which is what makes
        // them conflict.
        var phien = new DebugSession(api, "M01001");
        var ses = await phien.MoAsync();
        Assert.True(phien.DaMo);
        Assert.Equal("open", ses.GetProperty("status").GetString());

        // This log line contains the demo API key on purpose, so the masking in the collected data
        // can be checked.
        AppLog.Info("Thử gọi API với khóa demo-api-key", "test");
        // The last argument lists the secret values to mask. Here it holds cfg.ApiKey, so that key
        // must show up only as *** in what the stub receives.
        var du = await DebugCollector.ThuThapAsync(new() { "nhatky" }, new() { "shop.example.vn" }, new IisManager(new IisSettings()), new[] { cfg.ApiKey });
        await phien.ChatAsync("Trình duyệt báo chứng chỉ không tin cậy", du, false);
        // The stub exposes what it received, so the messages sent by ChatAsync can be checked as
        // raw text.
        var tin = _stub.Get("/_debug/M01001/messages");
        Assert.Contains("Trình duyệt báo chứng chỉ không tin cậy", tin);
        Assert.Contains("Thử gọi API với khóa ***", tin);
        Assert.DoesNotContain("demo-api-key", tin);

        // These posts act as the staff side, adding a reply and a K1 suggestion to the session
        // log.
        _stub.Post("/_debug/M01001/reply", new() { ["text"] = "Anh chạy giúp kiểm tra từ bên ngoài." });
        _stub.Post("/_debug/M01001/suggest", new() { ["code"] = "K1", ["name"] = "Kiểm chuỗi từ bên ngoài", ["ten_mien"] = "shop.example.vn" });
        var nk = await phien.NhatKyAsync();
        var items = nk.GetProperty("items").EnumerateArray().ToList();
        Assert.Contains(items, i => i.GetProperty("from").GetString() == "nhanvien" && i.GetProperty("text").GetString()!.Contains("kiểm tra từ bên ngoài"));
        Assert.Contains(items, i => i.GetProperty("text").GetString()!.Contains("Đề xuất thao tác K1"));
        // A second NhatKyAsync returns no items, because the log hands out only what is new since
        // the last read.
        Assert.Empty((await phien.NhatKyAsync()).GetProperty("items").EnumerateArray());
        // The chat response carries the suggested actions still pending, and K1 is expected to be
        // the only one.
        var tl = await phien.ChatAsync("Tôi sẽ chạy", null, false);
        var deXuat = Assert.Single(tl.GetProperty("actions").EnumerateArray());
        Assert.Equal("K1", deXuat.GetProperty("code").GetString());

        var ngoai = await phien.KiemNgoaiAsync("shop.example.vn");
        // The test expects the outside check of shop.example.vn to fail to connect.
        Assert.False(ngoai.GetProperty("connected").GetBoolean());
        // The result is reported against the suggestion's id with rejected false, and the stub is
        // expected to have stored it that way.
        await phien.BaoKetQuaAsync(deXuat.GetProperty("id").GetInt64(), false, ngoai.ToString(), false);
        Assert.Contains("\"rejected\":false", _stub.Get("/_debug/M01001/results"));

        var quyen = await phien.QuyenSuaAsync(60);
        Assert.Equal(JsonValueKind.String, quyen.GetProperty("apply_until").ValueKind);

        // Opening a second session for the same order makes the first session's token invalid. The
        // first session's next call must then fail with code DEBUG_TOKEN.
        var cuaSo2 = new DebugSession(api, "M01001");
        await cuaSo2.MoAsync();
        var ex = await Assert.ThrowsAsync<SeldaDexApiException>(() => phien.NhatKyAsync());
        Assert.Equal("DEBUG_TOKEN", ex.Code);

        Assert.Equal("closed", (await cuaSo2.DongAsync()).GetProperty("status").GetString());
        // Once the session is closed, opening a new one for the same order must fail with
        // DEBUG_USED.
        ex = await Assert.ThrowsAsync<SeldaDexApiException>(() => new DebugSession(api, "M01001").MoAsync());
        Assert.Equal("DEBUG_USED", ex.Code);
    }

    [Fact]
    public async Task ThuThap_MoiMucDungKhoa_KhongLoBiMat()
    {
        AppLog.Info("Cấu hình: key=khoa-bi-mat-123, pin=pin1001", "test");
        var du = await DebugCollector.ThuThapAsync(new() { "nhatky", "cong", "chungchi" }, new() { "shop.example.vn" },
            new IisManager(new IisSettings()), new[] { "khoa-bi-mat-123", "pin1001" });
        // Only the three requested sections come back, in the order they were requested.
        Assert.Equal(new[] { "nhatky", "cong", "chungchi" }, du.Keys);
        // The first six entries of DanhSach keep a fixed order of codes.
        Assert.Equal(DebugCollector.DanhSach.Select(m => m.Ma).Take(6), new[] { "iis", "apache", "chungchi", "cong", "tls", "nhatky" });
        var json = JsonSerializer.Serialize(du);
        Assert.DoesNotContain("khoa-bi-mat-123", json);
        Assert.DoesNotContain("pin1001", json);
        // Both secrets in the same log line are replaced by ***, while the text around them is
        // kept.
        Assert.Contains("key=***, pin=***", json);
    }
}
