/*
 * Tests CSR and key creation in CsrFactory, matching a certificate to its key, and building a PFX
 * with CertTools. It also tests ConfigStore: saving and reloading, the PIN mode, parsing pasted
 * PINs and order ids, and fallback to defaults. The CSR is checked by parsing its DER directly.
 * SeldaDexApi in PIN mode runs through the GhiLai handler, so the request URL can be inspected
 * without any network.
 */
using System.Net;
using System.Security.Cryptography;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;

namespace CyreLor.Tests;

public class ConfigAndCsrTests
{
    [Fact]
    public void CsrFactory_TaoCsrVaKhoa_ChungChiCapTuCsrTimDuocKhoa()
    {
        // This asks for a 3072-bit key and adds an organization and an email. The key is saved to
        // disk, and its path is returned in KeyFile.
        var csr = CsrFactory.Create("shop.example.vn", new[] { "www.shop.example.vn" }, 3072, organization: "Cty A", email: "it@shop.example.vn");
        Assert.True(File.Exists(csr.KeyFile));

        // After the PEM armor is removed, Convert.FromBase64String skips the remaining whitespace
        // and line breaks.
        var der = Convert.FromBase64String(csr.CsrPem.Replace("-----BEGIN CERTIFICATE REQUEST-----", "")
            .Replace("-----END CERTIFICATE REQUEST-----", "").Trim());
        var req = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256);
        Assert.Contains("CN=shop.example.vn", req.SubjectName.Name);
        Assert.Equal(3072, req.PublicKey.Key.KeySize);
        // Một phần mở rộng SAN (OID 2.5.29.17) mang cả tên miền lẫn email.
        var hex = BitConverter.ToString(der);
        // BitConverter.ToString gives hyphen-separated hex, so the regex counts each DER
        // occurrence of the encoded SAN OID.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(hex, "06-03-55-1D-11"));
        // SAN DNS names and emails are stored as IA5String, so an ASCII view of the DER exposes
        // them to a plain Contains check.
        var chu = System.Text.Encoding.ASCII.GetString(der);
        Assert.Contains("www.shop.example.vn", chu);
        Assert.Contains("it@shop.example.vn", chu);

        var ca = new TestCa("Test CA");
        // The leaf is issued for the CSR's public key, so it must match the generated key. The
        // CA's own certificate has a different key and must not match.
        var leaf = ca.Issue("shop.example.vn", req.PublicKey.ExportSubjectPublicKeyInfo(), "shop.example.vn");
        var crt = TestCa.Pem(leaf);
        Assert.True(CsrFactory.KhopKhoa(crt, csr.KeyPem));
        // FindKeyFileForCertificate must find the key file from the certificate alone and return
        // the path written by Create.
        Assert.Equal(csr.KeyFile, CsrFactory.FindKeyFileForCertificate(crt));
        Assert.False(CsrFactory.KhopKhoa(TestCa.Pem(ca.Cert), csr.KeyPem));

        // Ghép PFX từ crt + khóa vừa sinh (bước cài đặt).
        var pfx = new System.Security.Cryptography.X509Certificates.X509Certificate2(CertTools.BuildPfx(crt, TestCa.Pem(ca.Cert), csr.KeyPem, "mk"), "mk");
        Assert.True(pfx.HasPrivateKey);
        Assert.Equal(leaf.Thumbprint, pfx.Thumbprint);
    }

    [Fact]
    public async Task ConfigStore_LuuRoiDocLai_ApiVaPinThayDung()
    {
        var path = Path.Combine(TestDir.New(), "config.json");
        // The values are saved through one instance and read back through a new instance on the
        // same path, so they must survive the file round trip.
        var a = new ConfigStore(path);
        a.ApiKey = "key-123";
        a.Current.Schedule.DailyCheckAt = "04:15";
        a.Current.Cert.KeyMode = KeyMode.Auto;
        a.Save();

        var b = new ConfigStore(path);
        Assert.Equal("key-123", b.ApiKey);
        Assert.Equal("04:15", b.Current.Schedule.DailyCheckAt);
        Assert.Equal(KeyMode.Auto, b.Current.Cert.KeyMode);
        Assert.True(new SeldaDexApi(b).HasApiKey);
        // DungPinDon stays false while an API key is set.
        Assert.False(b.DungPinDon);

        // Chế độ PIN: bỏ API key, chỉ còn mã PIN → lệnh gửi kèm pin= và mã đơn.
        b.ApiKey = "";
        // OrderPin holds the PIN, and Api.PinOrder holds the order it belongs to. With the API key
        // cleared, the reloaded store must report DungPinDon.
        b.OrderPin = "PINa1b2";
        b.Current.Api.PinOrder = "9001";
        b.Save();
        var c = new ConfigStore(path);
        Assert.True(c.DungPinDon);
        var seen = new List<string>();
        // GhiLai takes the place of the HTTP transport, so the call records its URL instead of
        // going to the network.
        var api = new SeldaDexApi(c, new GhiLai(seen));
        Assert.False(api.HasApiKey);
        await api.GetOrderDetailsAsync("9001");
        Assert.Contains("pin=PINa1b2", seen[0]);
        Assert.Contains("order=9001", seen[0]);
    }

    [Fact]
    public void ConfigStore_TachPinVaMaDon_TuChuDanVao()
    {
        // The expected result shows that a PIN is taken from a pin= URL parameter or from bare
        // text split on CRLF, spaces and commas. Duplicates are dropped, so Ab12cd appears once,
        // in first-seen order.
        var pins = ConfigStore.TachDanhSachPin("https://seldadex.com/DatMua/?pin=Ab12cd&x=1\r\n  Xy98zz , Ab12cd");
        Assert.Equal(new[] { "Ab12cd", "Xy98zz" }, pins);
        Assert.Empty(ConfigStore.TachDanhSachPin("https://seldadex.com/DatMua/"));
        // An order= parameter, a trimmed number and an M-prefixed id are all accepted. A bare PIN
        // such as Ab12cd is expected to give an empty string.
        Assert.Equal("4521", ConfigStore.TachMaDon("https://seldadex.com/DatMua/?pin=Ab12cd&order=4521"));
        Assert.Equal("4521", ConfigStore.TachMaDon(" 4521 "));
        Assert.Equal("M01001", ConfigStore.TachMaDon("M01001"));
        Assert.Equal("", ConfigStore.TachMaDon("Ab12cd"));
    }

    [Fact]
    public void ConfigStore_TepThieuHoacHong_DungMacDinh()
    {
        var dir = TestDir.New();
        // A missing file must give the defaults, with a 03:30 daily check and an empty API key.
        var missing = new ConfigStore(Path.Combine(dir, "none.json"));
        Assert.Equal("03:30", missing.Current.Schedule.DailyCheckAt);
        Assert.Equal("", missing.ApiKey);
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
        // Unparseable JSON must also fall back to defaults (HTTPS port 443, Nginx on) rather than
        // throw.
        var broken = new ConfigStore(Path.Combine(dir, "bad.json"));
        Assert.Equal(443, broken.Current.Iis.HttpsPort);
        Assert.True(broken.Current.Apps.Nginx);
    }

    /// <summary>Ghi lại URL mỗi lệnh và trả phong bì thành công rỗng.</summary>
    private sealed class GhiLai(List<string> seen) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Each URL is recorded in call order, so index 0 is the first request made.
            seen.Add(request.RequestUri!.ToString());
            // The body is a success envelope with order_id 9001, which lets GetOrderDetailsAsync
            // complete normally.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"success\":true,\"data\":{\"order_id\":\"9001\",\"domain\":\"a.vn\"}}"),
            });
        }
    }
}
