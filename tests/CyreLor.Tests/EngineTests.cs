/*
 * Builds AgentEngine the way the UI does, with parameterless ConfigStore and StateStore reading
 * the files under AppPaths. The constructor resets those files and the cache. It then writes a
 * config aimed at the stub with Cloudflare DNS, Telegram and DCV order dns then http, and writes
 * an IIS applicationHost.config that IIS_APPHOST_CONFIG points to. Tests cover refresh and the
 * cache, detection of reissued orders, reissue with install, email validation, buying with and
 * without balance, and daily reissue and renewal. Dispose clears the variable, stops the stub and
 * removes the test certificates and their machine keys.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.State;

namespace CyreLor.Tests;

/// <summary>AgentEngine dựng như giao diện dựng (new ConfigStore(), new StateStore()) trên các bản thay thế.</summary>
public class EngineTests : IDisposable
{
    private readonly StubServer _stub = new();
    /// <summary>
    /// Each test instance gets its own IIS config file in a new directory.
    /// </summary>
    private readonly string _iis = Path.Combine(TestDir.New(), "applicationHost.config");

    public EngineTests()
    {
        // Deleting the state and config files makes every test start from the stub's data rather
        // than from what an earlier test left.
        foreach (var f in new[] { AppPaths.StateFile, AppPaths.ConfigFile }) if (File.Exists(f)) File.Delete(f);
        var cache = Path.Combine(AppPaths.RootDir, "cache");
        // The cache is removed so that DaNapTuCache can only become true from this test's own
        // RefreshAsync.
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        var cfg = _stub.Config(AppPaths.ConfigFile);
        cfg.CloudflareToken = "cf-demo-token";
        cfg.TelegramToken = TelegramTests.Token;
        cfg.Current.Dcv.CloudflareEnabled = true;
        cfg.Current.Dcv.Order = new() { "dns", "http" };
        // This turns off the TLS test after install, so installs here do not depend on that check.
        cfg.Current.RootCa.TestAfterInstall = false;
        cfg.Current.Telegram.Enabled = true;
        cfg.Current.Telegram.ChatId = "7002";
        cfg.Save();
        // Shop has http bindings for both names and a physical path, which gives install and
        // web-root lookup something to work on. Expiring has only an https binding.
        File.WriteAllText(_iis, """
            <configuration><system.applicationHost><sites>
              <site name="Shop"><application path="/"><virtualDirectory path="/" physicalPath="/srv/shop" /></application>
                <bindings><binding protocol="http" bindingInformation="*:80:shop.example.vn" /><binding protocol="http" bindingInformation="*:80:www.shop.example.vn" /></bindings></site>
              <site name="Expiring"><bindings><binding protocol="https" bindingInformation="*:443:expiring.example.vn" /></bindings></site>
            </sites></system.applicationHost></configuration>
            """);
        // IisManager reads the path from IIS_APPHOST_CONFIG; InstallTargetTests shows that a
        // missing path makes it unavailable.
        Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", _iis);
    }

    public void Dispose()
    {
        // The variable is cleared first, so later tests that build IisManager do not pick up this
        // test's file.
        Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", null);
        _stub.Dispose();
        GoChungChi();
    }

    /// <summary>Gỡ chứng chỉ của các đơn thử (và khóa của chúng) khỏi kho máy.</summary>
    internal static void GoChungChi()
    {
        foreach (var name in new[] { StoreName.My, StoreName.CertificateAuthority })
        {
            using var s = new X509Store(name, StoreLocation.LocalMachine);
            s.Open(OpenFlags.ReadWrite);
            // Matches are copied with ToList before any removal, so the store's collection is not
            // changed during enumeration.
            foreach (var c in s.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.Contains("example.vn") || c.Subject.Contains("SeldaDex Stub")).ToList())
            {
                s.Remove(c);
                // This opens the machine key container named after the thumbprint, the layout
                // CoKhoa describes. With PersistKeyInCsp false, Clear deletes the container along
                // with the certificate.
                using var csp = new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters
                { KeyContainerName = c.Thumbprint, Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore }) { PersistKeyInCsp = false };
                csp.Clear();
            }
        }
    }

    /// <summary>Khóa riêng đi cùng chứng chỉ trong kho máy (Mono giữ khóa ở kho khóa máy, tên chứa = vân tay).</summary>
    private static bool CoKhoa(X509Certificate2 cert)
    {
        if (cert.HasPrivateKey) return true;
        // UseExistingKey makes the constructor throw when no container with this name exists,
        // rather than create a new key.
        var p = new System.Security.Cryptography.CspParameters { KeyContainerName = cert.Thumbprint,
            Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore | System.Security.Cryptography.CspProviderFlags.UseExistingKey };
        using var csp = new System.Security.Cryptography.RSACryptoServiceProvider(p);
        // The key counts as present only if the container holds a private key whose modulus equals
        // the certificate's, compared as Base64 strings.
        return !csp.PublicOnly && Convert.ToBase64String(csp.ExportParameters(false).Modulus) == Convert.ToBase64String(cert.GetRSAPublicKey()!.ExportParameters(false).Modulus);
    }

    /// <summary>
    /// Each call builds a fresh engine over the AppPaths files written in the constructor.
    /// </summary>
    private static AgentEngine Engine() => new(new ConfigStore(), new StateStore());

    [Fact]
    public async Task Refresh_LietKeDon_EngineSauDocTuCache()
    {
        using var e = Engine();
        var items = await e.RefreshAsync();
        // The stub's data has five orders.
        Assert.Equal(5, items.Count);
        var shop = items.Single(i => i.OrderId == "M01001");
        Assert.Equal("Đang hoạt động", shop.StatusText);
        Assert.Equal(501, shop.Customer);
        // The range 198 to 200 allows for day-boundary and rounding differences in the days-left
        // count.
        Assert.True(shop.DaysLeft is >= 198 and <= 200);
        // The asserts expect M01001 to be on this server, with M01005 not.
        Assert.True(shop.OnThisServer);
        Assert.False(items.Single(i => i.OrderId == "M01005").OnThisServer);

        // The second engine is built without a refresh. Its items must still match the first
        // engine's, including customer 502 on M01003, so they come from the cache the first
        // refresh wrote.
        using var e2 = Engine();
        Assert.True(e2.DaNapTuCache);
        Assert.Equal(items.Select(i => i.OrderId), e2.Items.Select(i => i.OrderId));
        Assert.Equal(502, e2.Items.Single(i => i.OrderId == "M01003").Customer);
    }

    [Fact]
    public async Task Refresh_DonDoiMaChuaTaiLaiChiTiet_LanSauVanTaiLai()
    {
        using var e = Engine();
        await e.RefreshAsync();
        await e.CapNhatDonDoiAsync();                                 // nhớ chi tiết mọi đơn
        // ReissueOrderAsync is called with an empty second argument, null and dns.
        await e.Api.ReissueOrderAsync("M01003", "", null, "dns");     // đơn đổi trên máy chủ
        await e.RefreshAsync();
        Assert.Contains("M01003", e.DonVuaDoi);
        await e.RefreshAsync();                                       // chi tiết chưa tải lại: vẫn là đơn đã đổi
        Assert.Contains("M01003", e.DonVuaDoi);
        // M01003 keeps the status processing.
        Assert.Equal("processing", e.Items.Single(i => i.OrderId == "M01003").Status);
    }

    [Fact]
    public async Task CapLaiKhoaTaiMay_XacThucDnsRoiCaiVaoKhoMayVaIis()
    {
        using var e = Engine();
        await e.RefreshAsync();
        // With dns first in Order and Cloudflare on, the reissue validates through DNS and then
        // installs. The message must start with the install-success text.
        var r = await e.ReissueAsync("M01001");
        Assert.True(r.Success, r.Message);
        Assert.StartsWith("Đã cấp lại và cài luôn", r.Message);

        var item = e.Items.Single(i => i.OrderId == "M01001");
        Assert.Equal(InstallState.Installed, item.Install);
        // InstalledOn records where the certificate went, as Iis:Shop for the Shop site.
        Assert.Contains("Iis:Shop", item.InstalledOn);
        using var my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        my.Open(OpenFlags.ReadOnly);
        // The new certificate must be in the LocalMachine My store under LocalThumbprint, with its
        // private key reachable, as CoKhoa checks.
        var cert = my.Certificates.Find(X509FindType.FindByThumbprint, item.LocalThumbprint, false).Cast<X509Certificate2>().Single();
        Assert.True(CoKhoa(cert));
        Assert.Contains(item.LocalThumbprint, File.ReadAllText(_iis));
        // The stub's data file holding a CNAME record shows that DNS validation created a record.
        Assert.Contains("\"type\": \"CNAME\"", File.ReadAllText(_stub.DataFile));
    }

    [Fact]
    public async Task XacThucDonEmail_CanNguoiDuyet_DonLaBaoLoiApi()
    {
        using var e = Engine();
        // The test expects M01004 to be validated by email. The message must name the approver
        // address and must not mention Cloudflare, since no DNS step applies.
        var r = await e.ValidateAsync("M01004");
        Assert.False(r.Success);
        Assert.Contains("xác thực bằng thư", r.Message);
        Assert.Contains("admin@approver.example.vn", r.Message);
        Assert.DoesNotContain("Cloudflare", r.Message);

        // An unknown order id gives a failed result with a not-found message instead of an
        // exception.
        var loi = await e.ValidateAsync("M09999");
        Assert.False(loi.Success);
        Assert.Contains("Không tìm thấy đơn M09999", loi.Message);
    }

    [Fact]
    public async Task MuaChungChi_TruSoDuThiTraTienVaKichHoat_KhongTruThiDonChoThanhToan()
    {
        // This second stub changes its data text so the account starts with 300000 instead of 0.
        using var stub = new StubServer(d => d.Replace("\"balance\": 0,", "\"balance\": 300000,"));
        // Pointing AppPaths.ConfigFile at this stub replaces the config the constructor wrote, and
        // the engine built next reads it.
        stub.Config(AppPaths.ConfigFile);
        using var e = Engine();
        var sp = (await e.GetProductsAsync()).Single(p => p.Id == 1);
        // This builds a purchase for product 1. truSoDu decides whether it is paid from balance.
        PurchaseRequest Mua(bool truSoDu) => new()
        {
            Product = sp, Domain = "moi.example.vn", San = ["www.moi.example.vn"], DcvMethod = "dns", PayFromBalance = truSoDu,
            Admin = new ContactInfo { FirstName = "A", LastName = "Nguyen", Email = "it@moi.example.vn", Phone = "0901000001" },
        };

        var (ok, daTra, msg) = await e.PurchaseAsync(Mua(true));
        Assert.True(ok, msg);
        // The second purchase does not pay from balance, so ok is false. The order is still
        // created, and msg2 names it.
        var (ok2, _, msg2) = await e.PurchaseAsync(Mua(false));
        Assert.False(ok2);

        using var doc = JsonDocument.Parse(File.ReadAllText(stub.DataFile));
        // The balance falls from 300000 to 50000, a single charge of 250000, so only the first
        // purchase was paid.
        Assert.Equal(50000, doc.RootElement.GetProperty("account").GetProperty("balance").GetInt64());
        // The five seeded orders stop at 1005, so anything numbered higher was created by this
        // test.
        var moi = doc.RootElement.GetProperty("orders").EnumerateArray().Where(o => o.GetProperty("order").GetInt32() > 1005).ToList();
        Assert.Equal(2, moi.Count);
        var tra = moi.Single(o => o.GetProperty("order_id").GetString() == daTra);
        Assert.True(tra.GetProperty("paid").GetBoolean());
        Assert.NotEqual("new", tra.GetProperty("status").GetString());
        // PEM lines starting with ----- are dropped and the rest decoded. The CSR sent with the
        // paid order must hold one SAN extension and the admin email.
        var csr = Convert.FromBase64String(string.Concat(tra.GetProperty("csr").GetString()!.Split('\n').Where(l => !l.StartsWith("-----"))));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(BitConverter.ToString(csr), "06-03-55-1D-11"));
        Assert.Contains("it@moi.example.vn", System.Text.Encoding.ASCII.GetString(csr));
        var cho = moi.Single(o => o.GetProperty("order_id").GetString() != daTra);
        Assert.False(cho.GetProperty("paid").GetBoolean());
        Assert.Equal("new", cho.GetProperty("status").GetString());
        Assert.Contains("đã tạo đơn " + cho.GetProperty("order_id").GetString(), msg2);

        // Invalid CSR text still leads to a created order id starting with M. The failure message
        // must name that order.
        var csrSai = Mua(false);
        csrSai.Csr = "không phải CSR";
        var (ok3, don3, msg3) = await e.PurchaseAsync(csrSai);
        Assert.False(ok3);
        Assert.StartsWith("M", don3);
        Assert.Contains("đã tạo đơn " + don3, msg3);
    }

    [Fact]
    public async Task ChayHangNgay_CapLaiDonToiHan_DonSapHetChiBaoKhongTra()
    {
        var cfg = new ConfigStore();
        // Reissuing 5 days before the due date narrows which orders the daily run reissues.
        cfg.Current.Cert.ReissueDaysBefore = 5;
        cfg.Save();
        using var e = Engine();
        // Setting a reissue schedule for M01001 with arguments 250 and 0 makes it due, as the
        // asserts show.
        e.SetReissueSchedule("M01001", 250, 0);
        await e.RunDailyAsync();

        using var doc = JsonDocument.Parse(File.ReadAllText(_stub.DataFile));
        var orders = doc.RootElement.GetProperty("orders").EnumerateArray().ToList();
        var shop = orders.Single(o => o.GetProperty("order_id").GetString() == "M01001");
        // A second version on M01001 means it was reissued once.
        Assert.Equal(2, shop.GetProperty("versions").GetArrayLength());
        // The order count stays at 5 and the balance at 0, so the daily run created and paid
        // nothing.
        Assert.Equal(5, orders.Count);
        Assert.Equal(0, doc.RootElement.GetProperty("account").GetProperty("balance").GetInt64());
        var expiring = orders.Single(o => o.GetProperty("order_id").GetString() == "M01003");
        // M01003 keeps one version; for this order nearing expiry the run only sends a Telegram
        // notice to chat 7002.
        Assert.Equal(1, expiring.GetProperty("versions").GetArrayLength());

        var tin = TelegramTests.TinDaGui(_stub, "7002");
        Assert.Contains(tin, t => t.Contains("Kỳ hạn đơn sắp hết: expiring.example.vn"));
        // The daily run saves LastDailyRun, which a fresh StateStore reads back.
        Assert.NotNull(new StateStore().Current.LastDailyRun);
    }

    [Fact]
    public async Task ChayHangNgay_TuGiaHanTraTienLoi_KhongTaoThemDonGiaHan()
    {
        var cfg = new ConfigStore();
        // Auto renewal is allowed up to 1,000,000. AutoReissue is off so only renewal runs.
        cfg.Current.Renew.Mode = RenewMode.Auto;
        cfg.Current.Renew.MaxAmountVnd = 1_000_000;
        cfg.Current.Cert.AutoReissue = false;
        cfg.Save();
        using var e = Engine();
        await e.RunDailyAsync();
        // Running the daily job twice must still leave exactly one renewal order for M01003.
        await e.RunDailyAsync();

        using var doc = JsonDocument.Parse(File.ReadAllText(_stub.DataFile));
        var giaHan = Assert.Single(doc.RootElement.GetProperty("orders").EnumerateArray(), o => o.TryGetProperty("renew_of", out var r) && r.GetString() == "M01003");
        // The renewal order stays unpaid, and a Telegram message reports the automatic renewal as
        // failed.
        Assert.False(giaHan.GetProperty("paid").GetBoolean());
        Assert.Contains(TelegramTests.TinDaGui(_stub, "7002"), t => t.Contains("Gia hạn tự động thất bại: expiring.example.vn"));
    }
}
