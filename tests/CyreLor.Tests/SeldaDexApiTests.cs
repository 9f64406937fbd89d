/*
 * Runs SeldaDexApi against a StubServer process that each test instance starts with its own copy
 * of the data and kills on Dispose. One test checks paging and order details. One reissues from a
 * fresh CSR and publishes the HTTP validation file in the StubServer's WebRoot, so a recheck makes
 * the order active. One checks server error codes and an order PIN that narrows access to a single
 * order.
 */
using System.Security.Cryptography;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;

namespace CyreLor.Tests;

public class SeldaDexApiTests : IDisposable
{
    private readonly StubServer _stub = new();
    public void Dispose() => _stub.Dispose();

    [Fact]
    public async Task DanhSachNhieuTrang_VaChiTietDonDoc()
    {
        var api = new SeldaDexApi(_stub.Config());
        // With five orders and two per page the count is ceil(5/2) = 3 pages, and page 2 holds the
        // third and fourth orders.
        var trang2 = await api.GetOrdersPageAsync(2, 2);
        Assert.Equal(5, trang2.Tong);
        Assert.Equal(3, trang2.SoTrang);
        Assert.Equal(new[] { "M01003", "M01004" }, trang2.DanhSach.Select(o => o.OrderId));
        var all = await api.GetOrdersAsync();
        Assert.Equal(5, all.Count);
        Assert.True(all.Single(o => o.OrderId == "M01003").DaysLeft is >= 10 and <= 12);

        var d = await api.GetOrderDetailsAsync("M01002");
        Assert.Equal("mail.example.vn", d.Domain);
        Assert.Equal("processing", d.Status);
        var ch = Assert.Single(d.Dcv);
        Assert.Equal("dns", ch.Method);
        Assert.StartsWith("_", ch.DnsName);
        Assert.EndsWith(".mail.example.vn", ch.DnsName);
        Assert.EndsWith(".sectigo.com", ch.DnsValue);
        var active = await api.GetOrderDetailsAsync("M01001");
        Assert.Equal(new[] { "shop.example.vn", "www.shop.example.vn" }, active.AllDomains);
        Assert.True(active.ValidTill > DateTime.Now.AddDays(190));
    }

    [Fact]
    public async Task CapLaiBangCsr_TepDcvDungChoThiCapChungChiKhopKhoa()
    {
        var api = new SeldaDexApi(_stub.Config());
        var csr = CsrFactory.Create("shop.example.vn", new[] { "www.shop.example.vn" });
        var d = await api.ReissueOrderAsync("M01001", csr.CsrPem, new[] { "www.shop.example.vn" }, "http");
        Assert.Equal("processing", d.Status);
        Assert.Equal(2, d.Dcv.Count);

        // Giá trị DCV tính từ chính CSR: tệp <MD5>.txt chứa SHA-256 của CSR.
        var der = Convert.FromBase64String(string.Concat(csr.CsrPem.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("-----"))));
        using var md5 = MD5.Create();
        // MD5 gives 16 bytes and Convert.ToHexString writes uppercase hex, so the expected name is
        // 32 uppercase hex digits plus .txt.
        var ten = Convert.ToHexString(md5.ComputeHash(der)) + ".txt";
        Assert.All(d.Dcv, c => Assert.Equal(ten, c.FileName));
        // Only the start is compared, so the file content may carry more after the SHA-256 hex.
        Assert.StartsWith(Convert.ToHexString(SHA256.HashData(der)), d.Dcv[0].FileContent);

        var chua = await api.RecheckDomainAsync("M01001");
        Assert.Contains("chưa đạt", chua);
        var dir = Path.Combine(_stub.Web.Dir, ".well-known", "pki-validation");
        Directory.CreateDirectory(dir);
        // WebRoot ignores the Host header, so the StubServer's HTTP validation for any of the
        // order's names fetches this file.
        File.WriteAllText(Path.Combine(dir, ten), d.Dcv[0].FileContent);
        await api.RecheckDomainAsync("M01001");

        var cap = await api.GetOrderDetailsAsync("M01001");
        Assert.Equal("active", cap.Status);
        Assert.True(CsrFactory.KhopKhoa(cap.Crt, csr.KeyPem));
        var versions = await api.GetCertVersionsAsync("M01001", layTep: true);
        Assert.Equal(2, versions.Count);
        // The list grows to two versions, and the last one is the newly issued leaf, which is the
        // first certificate ParseChain returns from cap.Crt.
        Assert.Equal(CertTools.ParseChain(cap.Crt)[0].Thumbprint, versions[^1].Thumbprint);
    }

    [Fact]
    public async Task LoiTuMayChu_VaPinChiThayDonCuaMinh()
    {
        var cfg = _stub.Config();
        var api = new SeldaDexApi(cfg);
        var ex = await Assert.ThrowsAsync<SeldaDexApiException>(() => api.GetOrderDetailsAsync("M09999"));
        Assert.Equal("ORDER_NOT_FOUND", ex.Code);

        // The key is changed on the config after the SeldaDexApi was built, so this also shows the
        // client reads it on each call.
        cfg.ApiKey = "sai-khoa";
        ex = await Assert.ThrowsAsync<SeldaDexApiException>(() => api.GetAccountAsync());
        Assert.Equal("INVALID_API_KEY", ex.Code);

        // With no API key and only an order PIN, listing, details and downloads are limited to
        // that one order.
        cfg.ApiKey = "";
        cfg.OrderPin = "pin1003";
        var ds = await api.GetOrdersAsync();
        Assert.Equal("M01003", Assert.Single(ds).OrderId);
        Assert.Contains("BEGIN CERTIFICATE", System.Text.Encoding.UTF8.GetString(await api.DownloadCertFileAsync("M01003", "pem")));
        ex = await Assert.ThrowsAsync<SeldaDexApiException>(() => api.GetOrderDetailsAsync("M01001"));
        Assert.Equal("PIN_DENIED", ex.Code);
    }
}
