/*
 * Tests the certificate install targets. nginx and Apache config text is rewritten through private
 * static methods called by reflection, checked with both LF and CRLF line endings. IIS bindings
 * are updated in a temporary applicationHost.config. Reinstalling nginx is run against a shell
 * script registered through a service ImagePath in the registry. PowerShell quoting is tested, and
 * MDaemonInstaller and FileZillaInstaller update ini and XML settings. Registry keys and
 * IIS_APPHOST_CONFIG set by a test are removed in its finally block.
 */
using System.Reflection;
using System.Xml.Linq;
using CyreLor.Core;
using CyreLor.Core.Apps;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;
using Microsoft.Win32;

namespace CyreLor.Tests;

public class InstallTargetTests
{
    /// <summary>
    /// This finds a non-public static method by name and invokes it. Reflection copies ref and out
    /// results back into args, which is how the tests read the trailing count.
    /// </summary>
    private static string Goi(Type t, string method, object[] args)
    {
        var m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        return (string)m.Invoke(null, args)!;
    }

    /// <summary>
    /// These Windows paths contain a backslash and a space. The asserts expect them written with
    /// forward slashes and in double quotes.
    /// </summary>
    private const string Cert = @"C:\ProgramData\SeldaDex Agent\certs\a-fullchain.pem";
    private const string Key = @"C:\ProgramData\SeldaDex Agent\certs\a-privkey.pem";

    [Theory]
    [InlineData("\n")]
    [InlineData("\r\n")]
    public void Nginx_VaApache_ChiSuaKhoiDungTenMien(string nl)
    {
        var nginx = string.Join(nl,
            "server {", "    listen 443 ssl;", "    server_name shop.example.vn www.shop.example.vn;",
            "    ssl_certificate C:/old/shop.crt;", "    ssl_certificate_key C:/old/shop.key;", "}",
            "server {", "    listen 443 ssl;", "    server_name other.vn;",
            "    ssl_certificate C:/old/other.crt;", "    ssl_certificate_key C:/old/other.key;", "}", "");
        // The final 0 is the count slot, which the method fills with the number of blocks it
        // changed.
        var args = new object[] { nginx, new List<string> { "shop.example.vn" }, Cert, Key, 0 };
        var moi = Goi(typeof(NginxInstaller), "UpdateServerBlocks", args);
        // Only the block whose server_name includes shop.example.vn changes, so the count is 1.
        Assert.Equal(1, (int)args[4]);
        // The new directive must end with the same line ending as the input, whether LF or CRLF.
        Assert.Contains("    ssl_certificate \"C:/ProgramData/SeldaDex Agent/certs/a-fullchain.pem\";" + nl, moi);
        Assert.Contains("    ssl_certificate_key \"C:/ProgramData/SeldaDex Agent/certs/a-privkey.pem\";" + nl, moi);
        Assert.Contains("ssl_certificate C:/old/other.crt;", moi);

        var apache = string.Join(nl,
            "<VirtualHost *:443>", "    ServerName shop.example.vn", "    SSLEngine on",
            "    SSLCertificateFile \"C:/old/shop.crt\"", "    SSLCertificateKeyFile \"C:/old/shop.key\"",
            "    <Directory \"C:/www/shop\">", "        Require all granted", "    </Directory>", "</VirtualHost>",
            "<VirtualHost *:443>", "    ServerName other.vn", "    SSLCertificateFile C:/old/other.crt", "</VirtualHost>", "");
        // Apache takes an extra chain file path, which moves the count slot to index 5.
        args = new object[] { apache, new List<string> { "shop.example.vn" }, Cert, Key, @"C:\ProgramData\SeldaDex Agent\certs\a-chain.pem", 0 };
        moi = Goi(typeof(ApacheInstaller), "UpdateVirtualHosts", args);
        Assert.Equal(1, (int)args[5]);
        Assert.Contains("    SSLCertificateFile \"C:/ProgramData/SeldaDex Agent/certs/a-fullchain.pem\"" + nl, moi);
        // The matched VirtualHost had no chain directive, so one is added just before
        // </VirtualHost>, after the Directory block.
        Assert.Contains("    </Directory>" + nl + "    SSLCertificateChainFile \"C:/ProgramData/SeldaDex Agent/certs/a-chain.pem\"" + nl + "</VirtualHost>", moi);
        Assert.Contains("SSLCertificateFile C:/old/other.crt", moi);
        // Exactly one SSLCertificateChainFile exists, so the other.vn block was left unchanged.
        Assert.Equal(1, moi.Split(new[] { "SSLCertificateChainFile" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void Iis_CapNhatTaoBinding_BoQuaSiteLoaiTru_ListSitesThayVanTay()
    {
        var file = Path.Combine(TestDir.New(), "applicationHost.config");
        // Shop has http bindings for both names and an https binding with an old hash. Exchange
        // Back End has https on 444 for the same name. Khac has its own hash.
        File.WriteAllText(file, """
            <configuration><system.applicationHost><sites>
              <site name="Shop" state="Started"><application path="/"><virtualDirectory path="/" physicalPath="/srv/shop" /></application>
                <bindings><binding protocol="http" bindingInformation="*:80:shop.example.vn" />
                  <binding protocol="https" bindingInformation="*:443:shop.example.vn" certificateHash="00AA" certificateStoreName="MY" />
                  <binding protocol="http" bindingInformation="*:80:www.shop.example.vn" /></bindings></site>
              <site name="Exchange Back End"><bindings><binding protocol="https" bindingInformation="*:444:shop.example.vn" /></bindings></site>
              <site name="Khac"><bindings><binding protocol="https" bindingInformation="*:443:other.vn" certificateHash="11BB" /></bindings></site>
            </sites></system.applicationHost></configuration>
            """);
        Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", file);
        try
        {
            var cfg = new ConfigStore(Path.Combine(TestDir.New(), "config.json"));
            var iis = new IisManager(cfg.Current.Iis);
            Assert.True(iis.IsAvailable);
            const string thumb = "0123456789ABCDEF0123456789ABCDEF01234567";
            // This thumbprint is 40 hex characters, the length of a SHA-1 thumbprint.
            var req = new CertInstallRequest { Thumbprint = thumb, Domains = ["shop.example.vn", "www.shop.example.vn"] };
            var r = iis.InstallCertificate("shop.example.vn", req);
            Assert.True(r.Success, r.Message);
            // Cài lại: binding đã mang chứng chỉ này vẫn là đã cài.
            r = iis.InstallCertificate("shop.example.vn", req);
            Assert.True(r.Success, r.Message);

            var sites = iis.ListSites();
            var shop = sites.Single(s => s.Name == "Shop");
            // Shop's thumbprint now reads as the new one.
            Assert.Equal(thumb, shop.CertThumbprint);
            Assert.Equal("/srv/shop", shop.PhysicalPath);
            // The web root is found from a host name through the site's binding and its root
            // virtual directory.
            Assert.Equal("/srv/shop", iis.ResolveWebRoot("www.shop.example.vn"));
            var xml = XDocument.Load(file);
            var https = xml.Descendants("binding").Where(b => (string?)b.Attribute("protocol") == "https").ToList();
            Assert.Contains(https, b => (string?)b.Attribute("bindingInformation") == "*:443:www.shop.example.vn" && (string?)b.Attribute("certificateHash") == thumb);
            // The Exchange Back End site's binding for the same name must stay without a
            // certificateHash.
            Assert.Null(https.Single(b => (string?)b.Attribute("bindingInformation") == "*:444:shop.example.vn").Attribute("certificateHash"));
            Assert.Equal("11BB", sites.Single(s => s.Name == "Khac").CertThumbprint);

            // Giao diện lưu cấu hình, dịch vụ nạp lại: IisManager dựng từ trước thấy giá trị mới.
            var gui = new ConfigStore(cfg.FilePath);
            gui.Current.Iis.Enabled = false;
            gui.Save();
            // The assert needs Load to update the existing Current.Iis object in place, since iis
            // holds that object and not the store.
            cfg.Load();
            Assert.False(iis.IsAvailable);

            // A path to a file that does not exist leaves a new IisManager unavailable.
            Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", file + ".khong-co");
            Assert.False(new IisManager(new IisSettings()).IsAvailable);
        }
        finally { Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", null); }
    }

    [Fact]
    public void Nginx_CaiLai_GiuNguyenCauHinh_VanKiemVaNapLai()
    {
        var dir = TestDir.New();
        // include tương đối tính từ thư mục của nginx.conf (conf/), không phải thư mục prefix.
        Directory.CreateDirectory(Path.Combine(dir, "conf"));
        // nginx.conf includes shop.conf, so the installer has to follow the include to find the
        // server block.
        File.WriteAllText(Path.Combine(dir, "conf", "nginx.conf"), "http {\n    include shop.conf;\n}\n");
        var conf = Path.Combine(dir, "conf", "shop.conf");
        File.WriteAllText(conf, "server {\n    listen 443 ssl;\n    server_name shop.example.vn;\n    ssl_certificate old.crt;\n    ssl_certificate_key old.key;\n}\n");
        // nginx giả: ghi lại từng lệnh (-t, -s reload), viết nhiều ra stderr như nginx -t, rồi báo thành công.
        var exe = Path.Combine(dir, "nginx.exe");
        // The script appends its arguments to lenh.txt and writes 200000 bytes to stderr. That is
        // more than a usual pipe buffer, so the installer has to drain stderr while it waits.
        File.WriteAllText(exe, $"#!/bin/sh\necho \"$@\" >> \"{dir}/lenh.txt\"\nhead -c 200000 /dev/zero | tr '\\0' x >&2\n");
        // This test runs on a Unix-like host, so the script must be made executable.
        System.Diagnostics.Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        try
        {
            // The installer is expected to find the nginx binary and its -p prefix from this
            // service's ImagePath.
            using (var k = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\nginx-thu")) k.SetValue("ImagePath", $"\"{exe}\" -p \"{dir}\"");
            var nginx = new NginxInstaller(new OtherAppsSettings());
            var req = new CertInstallRequest { CrtPem = "CRT", CaPem = "CA", KeyPem = "KEY", Domains = ["shop.example.vn"] };
            Assert.True(nginx.Install(req).Success);
            var lan1 = File.ReadAllText(conf);
            // The content, write time and backup count are saved so the second install can be
            // shown to leave the file alone.
            var luc1 = File.GetLastWriteTimeUtc(conf);
            var saoLuu = Directory.GetFiles(AppPaths.BackupDir).Length;

            Assert.Contains("shop.example.vn-fullchain.pem", lan1);
            var r = nginx.Install(req);
            Assert.True(r.Success, r.Message);
            Assert.Equal(lan1, File.ReadAllText(conf));
            Assert.Equal(luc1, File.GetLastWriteTimeUtc(conf));
            // No new backup appears, because nothing was rewritten.
            Assert.Equal(saoLuu, Directory.GetFiles(AppPaths.BackupDir).Length);
            var lenh = File.ReadAllLines(Path.Combine(dir, "lenh.txt"));
            // Each install runs -t and then -s reload, even when the config is unchanged, so each
            // appears twice. The trailing space is there because the script also logs the -p
            // arguments.
            Assert.Equal(2, lenh.Count(l => l.StartsWith("-t ")));
            Assert.Equal(2, lenh.Count(l => l.StartsWith("-s reload ")));
        }
        finally { hklm.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\nginx-thu", false); }
    }

    [Fact]
    public void PowerShell_Quote_NhanDoiMoiKieuNhayDon()
        => Assert.Equal("'a''b\u2019\u2019c\u2018\u2018'", PowerShellRunner.Quote("a'b\u2019c\u2018"));

    [Fact]
    public void MDaemon_VaFileZilla_GhiVanTayVaDuongDanPem()
    {
        var md = TestDir.New();
        // Both ini files start with an old hash of 00 11, so any replacement shows up.
        File.WriteAllText(Path.Combine(md, "MDaemon.ini"), "[Setup]\r\nX=1\r\n[SSL]\r\nCertificateHash=00 11\r\n");
        File.WriteAllText(Path.Combine(md, "WorldClient.ini"), "[SSL]\r\nCertHash=00 11\r\n");
        var fz = TestDir.New();
        File.WriteAllText(Path.Combine(fz, "settings.xml"),
            "<filezilla><ftp_server><security><cert type=\"filepath\">/old/cert.pem</cert><key type=\"filepath\">/old/key.pem</key></security></ftp_server></filezilla>");
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        try
        {
            // MDaemonInstaller is expected to find its ini files through AppDir, and
            // FileZillaInstaller its settings through --config-dir in the service ImagePath.
            using (var k = hklm.CreateSubKey(@"SOFTWARE\Alt-N Technologies\MDaemon")) k.SetValue("AppDir", md);
            using (var k = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\filezilla-server"))
                k.SetValue("ImagePath", $"\"C:\\Program Files\\FileZilla Server\\filezilla-server.exe\" --config-dir \"{fz}\"");
            var apps = new OtherAppsSettings();
            var req = new CertInstallRequest { Thumbprint = "AABBCCDD", CrtPem = "CRT", CaPem = "CA", KeyPem = "KEY", Domains = ["mail.example.vn"] };

            var r = new MDaemonInstaller(apps).Install(req);
            Assert.True(r.Success, r.Message);
            var ini = File.ReadAllText(Path.Combine(md, "MDaemon.ini"));
            // The hash is written as space-separated byte pairs, so AABBCCDD becomes AA BB CC DD,
            // and CertStoreName=My is added.
            Assert.Contains("CertificateHash=AA BB CC DD", ini);
            Assert.Contains("CertStoreName=My", ini);
            Assert.Contains("AA BB CC DD", File.ReadAllText(Path.Combine(md, "WorldClient.ini")));

            r = new FileZillaInstaller(apps).Install(req);
            Assert.True(r.Success, r.Message);
            var x = XDocument.Load(Path.Combine(fz, "settings.xml"));
            var fullchain = x.Descendants("cert").Single().Value;
            Assert.EndsWith(Path.Combine("filezilla", "fullchain.pem"), fullchain);
            // The full chain file is the certificate PEM, a newline, then the CA PEM.
            Assert.Equal("CRT\nCA", File.ReadAllText(fullchain));
            Assert.Equal("KEY", File.ReadAllText(x.Descendants("key").Single().Value));
            r = new FileZillaInstaller(apps).Install(req);   // gia hạn lần sau: cấu hình đã trỏ đúng tệp
            Assert.True(r.Success, r.Message);
        }
        finally
        {
            // The whole parent key is deleted, since CreateSubKey also created it for the MDaemon
            // entry.
            hklm.DeleteSubKeyTree(@"SOFTWARE\Alt-N Technologies", false);
            hklm.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\filezilla-server", false);
        }
    }
}
