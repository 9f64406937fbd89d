using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyreLor.Core.Config;

namespace CyreLor.Tests;

/// <summary>Chạy bản thay thế SeldaDex/Cloudflare/Telegram (stubs/SeldaDexStub) trên 127.0.0.1 với bản sao dữ liệu riêng.</summary>
public sealed class StubServer : IDisposable
{
    public static readonly string RepoRoot = TimGoc();
    public int Port { get; private set; }
    public string Url => $"http://127.0.0.1:{Port}";
    public string DataFile { get; }
    /// <summary>Máy chủ web cục bộ nhận mọi tên miền thử (bản thay thế tải tệp DCV tại đây).</summary>
    public WebRoot Web { get; } = new();
    private Process _p = null!;

    /// <param name="doiDuLieu">Sửa dữ liệu mẫu của lần chạy này (vd. cho tài khoản số dư).</param>
    public StubServer(Func<string, string>? doiDuLieu = null)
    {
        DataFile = Path.Combine(TestDir.New(), "stub-data.json");
        var data = File.ReadAllText(Path.Combine(RepoRoot, "stubs/SeldaDexStub/data.json"));
        // Each instance works on its own copy, so tests that change the data never touch the
        // repository file or each other.
        File.WriteAllText(DataFile, doiDuLieu?.Invoke(data) ?? data);
        // The stub must already be built in Debug for net10.0.
        var dll = Path.Combine(RepoRoot, "stubs/SeldaDexStub/bin/Debug/net10.0/SeldaDexStub.dll");
        var loi = new StringBuilder();
        for (int lan = 0; lan < 3; lan++)   // cổng vừa chọn có thể bị chiếm trước khi bản thay thế kịp mở: thử cổng khác
        {
            Port = FreePort();
            // --http-to sends the stub's HTTP DCV fetches to WebRoot.
            _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{DataFile}\" --http-to 127.0.0.1:{Web.Port}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Redirected output must be drained, or a full pipe could block the child process.
            _p.OutputDataReceived += (_, _) => { };
            // Events can arrive on different threads. Stderr is kept for the exception message.
            _p.ErrorDataReceived += (_, e) => { lock (loi) loi.AppendLine(e.Data); };
            _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
            using var h = new HttpClient();
            // Up to 600 tries at 100 ms, about 60 s, stopping early if the process exits. Any HTTP
            // response counts as ready, because GetAsync does not throw on error statuses.
            for (int i = 0; i < 600 && !_p.HasExited; i++)
            {
                try { h.GetAsync(Url + "/ping").GetAwaiter().GetResult(); return; }
                catch { Thread.Sleep(100); }
            }
            // The failed process is stopped before retrying on a new port.
            try { _p.Kill(); } catch { }
        }
        throw new InvalidOperationException("Bản thay thế không khởi động được: " + loi);
    }

    /// <summary>Cấu hình agent trỏ vào bản thay thế (API key của dữ liệu phát hành).</summary>
    public ConfigStore Config(string? path = null)
    {
        var cfg = new ConfigStore(path ?? Path.Combine(TestDir.New(), "config.json"));
        cfg.ApiKey = "demo-api-key";
        cfg.Current.Api.BaseUrl = Url + "/api";
        // Zero cache means every call reaches the stub and sees changes at once.
        cfg.Current.Api.CacheSeconds = 0;
        cfg.Current.Dcv.CloudflareApiUrl = Url + "/client/v4";
        cfg.Current.Dcv.DohUrl = Url + "/dns-query";
        cfg.Current.Telegram.ApiUrl = Url + "/bot{token}/";
        cfg.Save();
        return cfg;
    }

    public string Get(string path) { using var h = new HttpClient(); return h.GetStringAsync(Url + path).GetAwaiter().GetResult(); }
    public string Post(string path, Dictionary<string, string> form)
    {
        using var h = new HttpClient();
        var r = h.PostAsync(Url + path, new FormUrlEncodedContent(form)).GetAwaiter().GetResult();
        return r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        try { _p.Kill(); } catch { }
        Web.Dispose();
    }

    /// <summary>
    /// The port is released on Stop, so another process can take it before the stub binds it.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    private static string TimGoc()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "CyreLor.slnx"))) d = Path.GetDirectoryName(d);
        return d ?? throw new InvalidOperationException("Không tìm thấy gốc kho mã.");
    }
}

/// <summary>Máy chủ web tĩnh trên 127.0.0.1 nhận mọi tên miền (bỏ qua Host): phục vụ tệp trong một thư mục gốc web.</summary>
public sealed class WebRoot : IDisposable
{
    private readonly TcpListener _l = new(IPAddress.Loopback, 0);
    public int Port { get; }
    public string Dir { get; } = TestDir.New();

    public WebRoot()
    {
        _l.Start();
        Port = ((IPEndPoint)_l.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                // Dispose stops the listener, which makes Accept throw and ends the loop.
                try { c = await _l.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() =>
                {
                    using (c)
                    {
                        var s = c.GetStream();
                        var r = new StreamReader(s, Encoding.ASCII);
                        // The request line is "METHOD path VERSION". A missing line or token falls
                        // back to "/".
                        var path = (r.ReadLine() ?? "").Split(' ').ElementAtOrDefault(1) ?? "/";
                        // Headers are read and discarded up to the blank line, so Host is ignored.
                        while (!string.IsNullOrEmpty(r.ReadLine())) { }
                        // Drops the query and percent-decodes. The leading slash is trimmed so
                        // Path.Combine does not treat the path as rooted.
                        var f = Path.Combine(Dir, Uri.UnescapeDataString(path.Split('?')[0]).TrimStart('/'));
                        var body = File.Exists(f) ? File.ReadAllBytes(f) : Encoding.UTF8.GetBytes("not found");
                        // One request per connection: Connection close with an exact
                        // Content-Length.
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(File.Exists(f) ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                        s.Write(head, 0, head.Length);
                        s.Write(body, 0, body.Length);
                    }
                });
            }
        });
    }

    public void Dispose() => _l.Stop();
}
