/*
 * Tests RootCaManager and TlsTester against the LocalMachine certificate stores, using roots and
 * intermediates built with TestCa. One test imports a PEM chain, checks chain analysis, then
 * disallows and re-allows the root. The other serves TLS on loopback with a certificate issued by
 * a new root and probes it. Each test removes what it added in a finally block through Go. On Mono
 * the root is also written into and later deleted from the per-user trust directory that Mono's
 * TLS stack reads.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CyreLor.Core.Certificates;

namespace CyreLor.Tests;

public class CertTrustTests
{
    /// <summary>Gỡ khỏi kho máy những gì test đã thêm.</summary>
    internal static void Go(params X509Certificate2[] certs)
    {
        // All three stores are searched because Import puts roots and intermediates in different
        // stores, and Disallow marks a root as disallowed. Searching by thumbprint removes every
        // copy from each store.
        foreach (var name in new[] { StoreName.Root, StoreName.CertificateAuthority, StoreName.Disallowed })
        {
            using var s = new X509Store(name, StoreLocation.LocalMachine);
            s.Open(OpenFlags.ReadWrite);
            foreach (var c in certs)
                foreach (var f in s.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false)) s.Remove(f);
        }
    }

    /// <summary>
    /// Mono kiểm TLS bằng kho BTLS riêng (new-certs), không đọc kho máy mà RootCaManager ghi như Windows;
    /// nạp root vào kho BTLS của người dùng bằng cert-sync để nền tảng tin nó như Windows sẽ tin.
    /// </summary>
    private static void MonoTlsTin(X509Certificate2 root)
    {
        // cert-sync reads from a file, so the root is written as PEM into a fresh test directory
        // first.
        var f = Path.Combine(TestDir.New(), "root.pem");
        File.WriteAllText(f, TestCa.Pem(root));
        // --user targets the current user's trust store. WaitForExit makes sure the root is in
        // place before the TLS probe runs.
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cert-sync", $"--quiet --user \"{f}\"") { UseShellExecute = false })!;
        p.WaitForExit();
    }

    /// <summary>
    /// Undoes MonoTlsTin. It deletes each file in Mono's user Trust directory that holds the root,
    /// then removes the root from the CurrentUser Root store as well.
    /// </summary>
    private static void MonoTlsBo(X509Certificate2 root)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "new-certs", "Trust");
        // Only a 60-character Base64 prefix of the DER is matched. Newlines are stripped from each
        // file before the search, so the prefix still matches across the line wraps of a PEM file.
        var b64 = Convert.ToBase64String(root.RawData).Substring(0, 60);
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir))
                if (File.ReadAllText(f).Replace("\n", "").Contains(b64)) File.Delete(f);
        using var u = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        u.Open(OpenFlags.ReadWrite);
        foreach (var c in u.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false)) u.Remove(c);
    }

    /// <summary>
    /// Read-only access is enough because this only checks whether a LocalMachine store holds the
    /// given thumbprint.
    /// </summary>
    private static bool Co(StoreName name, string thumb)
    {
        using var s = new X509Store(name, StoreLocation.LocalMachine);
        s.Open(OpenFlags.ReadOnly);
        return s.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0;
    }

    [Fact]
    public async Task NhapCaTuPem_ChuoiTinCay_TatRoiBatLaiRoot()
    {
        // A random six-hex-character suffix keeps this root's subject different from roots made in
        // other runs.
        var root = new TestCa("CyreLor Test Root " + Guid.NewGuid().ToString("N")[..6]);
        var inter = new TestCa("CyreLor Test Inter", root);
        // Only the public half of this key is used, as the subject key of a leaf signed by the
        // intermediate. The leaf never needs its private key here.
        using var leafKey = new RSACryptoServiceProvider(2048);
        var leaf = inter.Issue("trust.example.vn", leafKey.ExportSubjectPublicKeyInfo(), "trust.example.vn");
        try
        {
            // Before any import, the leaf's chain ends at an unknown root, so analysis must report
            // it as untrusted.
            Assert.False(RootCaManager.AnalyzeChain(leaf).Trusted);
            using (var web = new WebRoot())
            {
                File.WriteAllBytes(Path.Combine(web.Dir, "root.crt"), root.Cert.RawData);
                // The test expects a root fetched over plain http, with trustedRoot set, to be
                // refused (Item1 false) and to leave the Root store untouched.
                Assert.False((await RootCaManager.DownloadAndImportAsync($"http://127.0.0.1:{web.Port}/root.crt", trustedRoot: true)).Item1);
                Assert.False(Co(StoreName.Root, root.Cert.Thumbprint));
            }
            // The bundle holds the intermediate PEM followed by the root PEM. Even with asRoot
            // true, the asserts below expect only the self-signed root in Root and the
            // intermediate in CertificateAuthority.
            var (ok, msg) = RootCaManager.Import(Encoding.ASCII.GetBytes(TestCa.Pem(inter.Cert) + TestCa.Pem(root.Cert)), asRoot: true, sourceLabel: "đơn thử");
            Assert.True(ok, msg);
            Assert.True(Co(StoreName.Root, root.Cert.Thumbprint));
            Assert.True(Co(StoreName.CertificateAuthority, inter.Cert.Thumbprint));
            Assert.False(Co(StoreName.Root, inter.Cert.Thumbprint));

            var rep = RootCaManager.AnalyzeChain(leaf);
            Assert.True(rep.Trusted, rep.Summary);
            Assert.Equal(RootCaManager.Cn(root.Name), rep.RootName);
            // Three steps are expected: leaf, intermediate, root.
            Assert.Equal(3, rep.Steps.Count);

            // Disallow must both take the root out of Root and make List(false) report it with
            // Disallowed set.
            Assert.True(RootCaManager.Disallow(root.Cert.Thumbprint).Item1);
            Assert.Contains(RootCaManager.List(false), e => e.Thumbprint == root.Cert.Thumbprint && e.Disallowed);
            Assert.False(Co(StoreName.Root, root.Cert.Thumbprint));
            Assert.True(RootCaManager.Allow(root.Cert.Thumbprint).Item1);
            Assert.True(Co(StoreName.Root, root.Cert.Thumbprint));
            // A second Allow on a root that is already allowed is expected to report failure.
            Assert.False(RootCaManager.Allow(root.Cert.Thumbprint).Item1);
        }
        finally { Go(root.Cert, inter.Cert); }
    }

    [Fact]
    public async Task TlsTester_MayChuCucBo_DatVaCongDongBaoLyDo()
    {
        var root = new TestCa("CyreLor TLS Root " + Guid.NewGuid().ToString("N")[..6]);
        // The private key is kept because CopyWithPrivateKey needs it, and the server cannot
        // complete a TLS handshake without it.
        var key = new RSACryptoServiceProvider(2048);
        var leaf = root.Issue("localhost", key.ExportSubjectPublicKeyInfo(), "localhost").CopyWithPrivateKey(key);
        // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        // The server accepts one connection and completes a TLS 1.2 handshake with no client
        // certificate and no revocation check. It then blocks on a one-byte read, so the
        // connection stays open until the client sends data or closes.
        var server = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            using var ssl = new System.Net.Security.SslStream(c.GetStream());
            await ssl.AuthenticateAsServerAsync(leaf, false, System.Security.Authentication.SslProtocols.Tls12, false);
            await ssl.ReadAsync(new byte[1], 0, 1);
        });
        try
        {
            // Trusting the root in the machine store lets the chain for localhost validate on
            // Windows. MonoTlsTin does the same for Mono's separate store.
            RootCaManager.Import(root.Cert.RawData, asRoot: true, sourceLabel: "test");
            MonoTlsTin(root.Cert);
            var r = await TlsTester.TestAsync("localhost", port);
            Assert.True(r.Ok, r.Summary());
            // The reported thumbprint must be the one the server presented, which proves the probe
            // saw the live certificate.
            Assert.Equal(leaf.Thumbprint, r.Thumbprint);
            Assert.Contains("ĐẠT", r.Summary());
            Assert.Contains(leaf.Thumbprint, r.Summary());
        }
        finally { l.Stop(); Go(root.Cert); MonoTlsBo(root.Cert); }

        // The test expects nothing to be listening on the port from StubServer.FreePort. The probe
        // must then report not connected, a non-empty error, and the failure text in Summary.
        var closed = await TlsTester.TestAsync("localhost", StubServer.FreePort());
        Assert.False(closed.Ok);
        Assert.False(closed.Connected);
        Assert.False(string.IsNullOrEmpty(closed.Error));
        Assert.Contains("Không kiểm tra được", closed.Summary());
    }
}
