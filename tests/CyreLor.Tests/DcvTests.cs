/*
 * Tests domain control validation against the local StubServer. DNS records are created through
 * CloudflareDns and HTTP files are placed in a web root served by the stub. DcvVerifier checks
 * each case: a wrong CNAME, then the right one; a placed file, then the same file after cleanup.
 * Method rules for wildcard names are checked too. xUnit creates a new instance per test, so each
 * test gets its own stub, which Dispose stops.
 */
using CyreLor.Core;
using CyreLor.Core.Certificates;
using CyreLor.Core.Dcv;
using CyreLor.Core.Servers;

namespace CyreLor.Tests;

public class DcvTests : IDisposable
{
    private readonly StubServer _stub = new();
    public void Dispose() => _stub.Dispose();

    [Fact]
    public async Task XacThucDns_QuaCloudflare_DoiChieuKhopVaKhongKhop()
    {
        // The returned config points its API settings at the stub. The same object is handed to
        // CloudflareDns, so later edits to it reach cf.
        var cfg = _stub.Config(AppPaths.ConfigFile);
        cfg.CloudflareToken = "cf-demo-token";
        var cf = new CloudflareDns(cfg);
        Assert.True((await cf.TestTokenAsync()).Item1);

        var csr = CsrFactory.Create("mail.example.vn");
        // One domain with the dns method must give exactly one challenge, whose DnsName and
        // DnsValue come from the CSR.
        var ch = Assert.Single(DcvCalculator.Build(csr.CsrPem, new List<string> { "mail.example.vn" }, "dns", "u1"));
        // This record has the challenge's name but a wrong CNAME value. Creating it first means
        // the verifier finds the name, reports a mismatch, and quotes the value it found in
        // ChiTiet.
        var sai = new CyreLor.Core.Api.DcvChallenge { Domain = ch.Domain, DnsName = ch.DnsName, DnsType = "CNAME", DnsValue = "sai.sectigo.com" };
        Assert.True((await cf.UpsertRecordAsync(sai, default)).Success);
        var kq = Assert.Single(await DcvVerifier.DoiChieuAsync(new() { ch }, default));
        Assert.False(kq.Khop);
        Assert.Contains("sai.sectigo.com", kq.ChiTiet);

        // Upsert is expected to replace the wrong record and return a non-empty Detail.
        var up = await cf.UpsertRecordAsync(ch, default);
        Assert.True(up.Success, up.Message);
        Assert.False(string.IsNullOrEmpty(up.Detail));
        Assert.True((await cf.VerifyRecordAsync(ch, default)).Success);
        kq = Assert.Single(await DcvVerifier.DoiChieuAsync(new() { ch }, default));
        Assert.True(kq.Khop, kq.ChiTiet);
        Assert.Equal("dns", kq.PhuongThuc);

        // Only the token on the shared config changes, yet cf's next call uses it and gets the
        // stub's Invalid API Token error.
        cfg.CloudflareToken = "token-sai";
        var (ok, msg) = await cf.TestTokenAsync();
        Assert.False(ok);
        Assert.Contains("Invalid API Token", msg);
    }

    [Fact]
    public async Task XacThucHttp_DatTepVaoThuMucWeb_RoiDonDi()
    {
        var cfg = _stub.Config(AppPaths.ConfigFile);
        // Mapping localhost to the stub's web directory makes HttpFileDcv write the file where the
        // stub serves it.
        cfg.Current.Dcv.ExtraWebRoots["localhost"] = _stub.Web.Dir;
        var csr = CsrFactory.Create("localhost");
        var ch = Assert.Single(DcvCalculator.Build(csr.CsrPem, new List<string> { "localhost" }, "http", "u2"));
        // Link is pointed at the stub's port so that DcvVerifier fetches the file from the stub's
        // web server.
        ch.Link = $"http://127.0.0.1:{_stub.Web.Port}/.well-known/pki-validation/{ch.FileName}";
        // With no IWebHostManager given, the web root for localhost here comes from ExtraWebRoots.
        var dcv = new HttpFileDcv(cfg, Array.Empty<IWebHostManager>());
        Assert.True(dcv.PlaceFile("localhost", ch).Success);
        var file = Path.Combine(_stub.Web.Dir, ".well-known", "pki-validation", ch.FileName);
        Assert.True(File.Exists(file));
        var kq = Assert.Single(await DcvVerifier.DoiChieuAsync(new() { ch }, default));
        Assert.True(kq.Khop, kq.ChiTiet);
        dcv.Cleanup("localhost", ch);
        Assert.False(File.Exists(file));
        // Once Cleanup has deleted the file, the same check must fail.
        Assert.False(Assert.Single(await DcvVerifier.DoiChieuAsync(new() { ch }, default)).Khop);
    }

    [Fact]
    public void Wildcard_ChiDnsVaEmail()
    {
        var names = new List<string> { "*.wild.example.vn", "wild.example.vn" };
        Assert.True(DcvCalculator.IsWildcard(names));
        // The expected lists show the order: a wildcard allows only dns then email, and a plain
        // name allows dns, http, https, email.
        Assert.Equal(new[] { "dns", "email" }, DcvCalculator.MethodsFor(names));
        Assert.Equal(new[] { "dns", "http", "https", "email" }, DcvCalculator.MethodsFor(new[] { "a.vn" }));
        Assert.Equal("wild.example.vn", DcvCalculator.Root("*.wild.example.vn"));
        Assert.True(CertTools.DomainMatches("*.wild.example.vn", "www.wild.example.vn"));
        Assert.False(CertTools.DomainMatches("*.wild.example.vn", "wild.example.vn"));
    }
}
