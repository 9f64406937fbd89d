/*
 * Lists the domains of a local or remote Plesk server and installs PEM certificates into it.
 * Domain listing and certificate install both run the plesk executable, found through the
 * registry, as a child process via RunPlesk. Listing falls back to the REST API when the CLI
 * yields no domains, and TestApiAsync tries the same two routes in that order. ListSites keeps its
 * result for five minutes, and ResolveWebRoot searches that list before asking the CLI or the
 * registry about a single domain.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;

namespace CyreLor.Core.Servers;

/// <summary>
/// Tên miền và chứng chỉ trên Plesk. Chứng chỉ được nạp bằng chính <c>plesk bin</c> rồi gán
/// cho tên miền; danh sách tên miền đọc qua CLI, không được thì qua REST API.
/// </summary>
public sealed class PleskManager : IWebHostManager
{
    /// <summary>
    /// Settings are taken once in the constructor, while the API key and password are read from the
    /// store each time a client is built.
    /// </summary>
    private readonly PleskSettings _cfg;
    private readonly ConfigStore _store;
    /// <summary>
    /// Holds the last ListSites result and when it was taken, in UTC. An empty list is cached as
    /// well, so a failed lookup is not retried until five minutes have passed.
    /// </summary>
    private List<WebSiteInfo>? _cache;
    private DateTime _cacheAt = DateTime.MinValue;

    public PleskManager(ConfigStore store) { _store = store; _cfg = store.Current.Plesk; }

    public HostSource Source => HostSource.Plesk;

    public static string? InstallDir
    {
        get
        {
            // The 64-bit registry view is tried before the 32-bit one. A read error in one view is
            // swallowed so the other view is still tried.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var cfg = root.OpenSubKey(@"SOFTWARE\Plesk\Psa Config\Config");
                    // The value counts only when it is a non-blank string naming a directory that
                    // exists now, so a stale registry entry reads as not installed.
                    if (cfg?.GetValue("PRODUCT_ROOT_D") is string dir && !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        return dir;
                }
                catch { }
            }
            return null;
        }
    }

    public static string? PleskExe
    {
        get
        {
            var dir = InstallDir;
            if (dir == null) return null;
            // bin\plesk.exe wins over admin\bin\plesk.exe when both exist. The result is null when
            // the install directory was found but neither file was.
            foreach (var c in new[] { Path.Combine(dir, "bin", "plesk.exe"), Path.Combine(dir, "admin", "bin", "plesk.exe") })
                if (File.Exists(c)) return c;
            return null;
        }
    }

    public static bool Detected => InstallDir != null;

    /// <summary>
    /// An explicit Enabled setting wins either way; detection of a local install decides only when
    /// the setting is null.
    /// </summary>
    public bool IsAvailable => _cfg.Enabled ?? Detected;

    public List<WebSiteInfo> ListSites()
    {
        // Example: a call 4 minutes after the last fill returns the same list object, and at 5
        // minutes or later the lookup runs again.
        if (_cache != null && (DateTime.UtcNow - _cacheAt).TotalMinutes < 5) return _cache;
        var list = new List<WebSiteInfo>();
        try
        {
            // The REST API is asked only when the CLI returns no domains, which also covers a
            // missing plesk.exe or a failed command.
            list = ListViaCli();
            // Chạy trên thread pool: chờ đồng bộ trên luồng giao diện mà await quay về luồng đó là khóa chết.
            if (list.Count == 0) list = Task.Run(() => ListViaApiAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex) { AppLog.Error("Không lấy được danh sách tên miền từ Plesk", ex, "plesk"); }
        // The timestamp is refreshed even when the list is empty or an exception was logged.
        _cache = list; _cacheAt = DateTime.UtcNow;
        return list;
    }

    // ---------------- REST API ----------------

    private HttpClient CreateApiClient()
    {
        var handler = new HttpClientHandler();
        // Plesk dùng chứng chỉ tự ký đến khi anh cài chứng chỉ Let's Encrypt vào cho nó.
        if (_cfg.AcceptSelfSignedCert)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

        // The base URL is made to end in exactly one slash, so relative paths such as
        // api/v2/server are appended to it instead of replacing its last path segment.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), BaseAddress = new Uri(_cfg.ApiUrl.TrimEnd('/') + "/") };
        // An API key takes precedence over user name and password. With neither configured, the
        // client carries no authentication header.
        var key = _store.PleskApiKey;
        if (!string.IsNullOrWhiteSpace(key))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-API-Key", key);
        else if (!string.IsNullOrWhiteSpace(_cfg.UserName))
        {
            var pass = _store.PleskPassword;
            // Basic credentials are user:password encoded as UTF-8 and then Base64; a null
            // password adds nothing after the colon.
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_cfg.UserName + ":" + pass));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
        }
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    /// <summary>Thử kết nối.</summary>
    public async Task<(bool Ok, string Message)> TestApiAsync(CancellationToken ct = default)
    {
        // Nếu máy này là chính Plesk thì CLI là cách tốt nhất: không cần API key,
        // không cần tin chứng chỉ, và luôn khớp đúng phiên bản đã cài.
        if (PleskExe != null)
        {
            var (ok, info) = RunPlesk("version");
            if (ok)
            {
                // Only the first non-empty line of the version output is shown, trimmed, and empty
                // output gives an empty string.
                var line = info.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
                // This runs the full CLI listing, which costs one extra plesk process per domain
                // to find its web root.
                int count = ListViaCli().Count;
                return (true, $"Dùng CLI `plesk bin` được, không cần API. {line}" + (count > 0 ? $" Đọc được {count} tên miền." : ""));
            }
            AppLog.Debug("Plesk CLI không chạy được, thử REST API.", "plesk");
        }

        // This point is reached when there is no local plesk.exe or the version command failed.
        // The API is tried only if an API key or user name is configured.
        if (string.IsNullOrWhiteSpace(_store.PleskApiKey) && string.IsNullOrWhiteSpace(_cfg.UserName))
            return (false, PleskExe == null
                ? "Không thấy Plesk trên máy này. Nếu Plesk ở máy khác thì khai địa chỉ API + API key."
                : "CLI `plesk bin` không chạy được (thường do thiếu quyền quản trị) và cũng chưa khai API key.");

        try
        {
            using var http = CreateApiClient();
            // A non-success status is reported with its code and raw body. A success body must be
            // JSON, and a missing version field shows as a question mark.
            using var resp = await http.GetAsync("api/v2/server", ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (false, $"HTTP {(int)resp.StatusCode}: {body}");
            using var doc = JsonDocument.Parse(body);
            string version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString()! : "?";
            return (true, $"Kết nối Plesk qua REST API thành công (phiên bản {version}).");
        }
        catch (Exception ex) { return (false, "Không gọi được API Plesk: " + ex.Message); }
    }

    private async Task<List<WebSiteInfo>> ListViaApiAsync(CancellationToken ct = default)
    {
        var res = new List<WebSiteInfo>();
        // Without an API key or user name there is nothing to authenticate with, so an empty list
        // is returned without making a request.
        if (string.IsNullOrWhiteSpace(_store.PleskApiKey) && string.IsNullOrWhiteSpace(_cfg.UserName))
            return res;
        try
        {
            using var http = CreateApiClient();
            using var resp = await http.GetAsync("api/v2/domains", ct);
            if (!resp.IsSuccessStatusCode) return res;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A non-success status, a non-array root or an exception returns whatever was
            // collected so far, which is often an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return res;
            foreach (var d in doc.RootElement.EnumerateArray())
            {
                var name = d.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                var root = d.TryGetProperty("www_root", out var w) ? w.GetString() ?? "" : "";
                // HasHttps is set only when ssl is the JSON literal true, so a missing field or
                // any other value counts as false. A missing www_root leaves the path empty.
                res.Add(new WebSiteInfo
                {
                    Name = name,
                    Source = HostSource.Plesk,
                    Hosts = new List<string> { name.ToLowerInvariant(), "www." + name.ToLowerInvariant() },
                    PhysicalPath = root,
                    HasHttps = d.TryGetProperty("ssl", out var s) && s.ValueKind == JsonValueKind.True,
                });
            }
        }
        catch (Exception ex) { AppLog.Debug("REST Plesk không dùng được: " + ex.Message, "plesk"); }
        return res;
    }

    // ---------------- CLI ----------------

    private List<WebSiteInfo> ListViaCli()
    {
        var res = new List<WebSiteInfo>();
        if (PleskExe == null) return res;
        // The output is split into lines, and a trimmed line that contains a space is not taken as
        // a domain name, so only single-token lines become sites.
        var (ok, text) = RunPlesk("bin site --list");
        if (!ok) return res;
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = line.Trim();
            if (name.Length == 0 || name.Contains(' ')) continue;
            // Each domain costs one more plesk process here to find its web root, and a null root
            // is stored as an empty path.
            var root = ResolveWebRootViaCli(name);
            res.Add(new WebSiteInfo { Name = name, Source = HostSource.Plesk, Hosts = new List<string> { name.ToLowerInvariant(), "www." + name.ToLowerInvariant() }, PhysicalPath = root ?? "" });
        }
        return res;
    }

    private string? ResolveWebRootViaCli(string domain)
    {
        // The domain goes into the command line without quotes, so the CLI is asked only for names
        // made of letters, digits, dots, hyphens and underscores. Any other name goes straight to
        // the registry lookup.
        var (ok, info) = IsPlainDomain(domain) ? RunPlesk("bin site --info " + domain) : (false, "");
        if (ok)
            foreach (var raw in info.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("WWW Root", StringComparison.OrdinalIgnoreCase))
                {
                    // The path is everything after the first colon, so the drive letter survives.
                    // For example, "WWW Root: C:\vhosts\example.com\httpdocs" yields
                    // C:\vhosts\example.com\httpdocs, which is accepted only if that directory
                    // exists.
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        var p = line[(colon + 1)..].Trim();
                        if (Directory.Exists(p)) return p;
                    }
                }
            }

        // Đề phòng lệnh trả về định dạng khác: Plesk lưu ở key HTTPD_VHOSTS_D dưới HKLM.
        try
        {
            // Only the 64-bit registry view is read here. The path is built as
            // vhosts\domain\httpdocs and must exist.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cfg = root.OpenSubKey(@"SOFTWARE\Plesk\Psa Config\Config");
            if (cfg?.GetValue("HTTPD_VHOSTS_D") is string vhosts && !string.IsNullOrWhiteSpace(vhosts))
            {
                var p = Path.Combine(vhosts, domain, "httpdocs");
                if (Directory.Exists(p)) return p;
            }
        }
        catch { }
        // Null means that neither the CLI output nor the registry gave an existing directory.
        return null;
    }

    public string? ResolveWebRoot(string domain)
    {
        // Searches the cached site list, calling DomainMatches in both argument orders so a
        // wildcard on either side can match. A matched site with an empty path falls through to
        // the direct lookup.
        var site = ListSites().FirstOrDefault(s => s.Hosts.Any(h => CertTools.DomainMatches(h, domain) || CertTools.DomainMatches(domain, h)));
        if (site != null && !string.IsNullOrWhiteSpace(site.PhysicalPath)) return site.PhysicalPath;
        // A leading *. is dropped before the direct lookup, so *.example.com is resolved as
        // example.com.
        var bare = domain.StartsWith("*.") ? domain[2..] : domain;
        return ResolveWebRootViaCli(bare);
    }

    /// <summary>
    /// Nạp chứng chỉ bằng <c>plesk bin certificate</c> rồi gán cho tên miền bằng
    /// <c>plesk bin site --update -ssl true -certificate-name</c>.
    /// </summary>
    public InstallResult InstallCertificate(string domain, CertInstallRequest request)
    {
        // Each failure result carries a message and the steps completed so far. These early checks
        // return before anything is written to disk.
        if (PleskExe == null)
            return new InstallResult(false, "Không tìm thấy plesk.exe trên máy.", new List<string>());
        if (string.IsNullOrWhiteSpace(request.CrtPem) || string.IsNullOrWhiteSpace(request.KeyPem))
            return new InstallResult(false, "Plesk cần cả chứng chỉ và khóa riêng dạng PEM.", new List<string>());

        var bare = domain.StartsWith("*.") ? domain[2..] : domain;
        // The bare name is later placed into plesk arguments without quotes, so any name
        // containing characters other than letters, digits, dot, hyphen or underscore is rejected
        // here.
        if (!IsPlainDomain(bare))
            return new InstallResult(false, "Tên miền không hợp lệ: " + domain, new List<string>());
        // The name combines the bare domain with the local date. A second install for the same
        // domain on the same day therefore reuses the name.
        var certName = $"SeldaDex {bare} {DateTime.Now:yyyy-MM-dd}";
        // A fresh folder named with a GUID keeps each call's files apart. The finally block
        // deletes the folder together with the private key file.
        var tempDir = Path.Combine(Path.GetTempPath(), "seldadex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var steps = new List<string>();
        try
        {
            var crtPath = Path.Combine(tempDir, "cert.crt");
            var keyPath = Path.Combine(tempDir, "cert.key");
            var caPath = Path.Combine(tempDir, "ca.crt");
            // PEM files are written as UTF-8 without a byte-order mark.
            File.WriteAllText(crtPath, request.CrtPem, new UTF8Encoding(false));
            File.WriteAllText(keyPath, request.KeyPem, new UTF8Encoding(false));
            // The CA chain is optional: its file and the -cacert-file argument are added only when
            // CaPem has content.
            bool hasCa = !string.IsNullOrWhiteSpace(request.CaPem);
            if (hasCa) File.WriteAllText(caPath, request.CaPem, new UTF8Encoding(false));

            // 1) Thêm hoặc cập nhật mục chứng chỉ có tên do ta quản lý.
            var createArgs = $"bin certificate --create \"{certName}\" -domain {bare} -cert-file \"{crtPath}\" -key-file \"{keyPath}\"" + (hasCa ? $" -cacert-file \"{caPath}\"" : "");
            var (okCert, certInfo) = RunPlesk(createArgs);
            if (!okCert)
            {
                // If create fails for any reason, the same arguments are retried with --update.
                // When both fail, the two outputs are joined and shortened into the message.
                var updateArgs = createArgs.Replace("--create", "--update");
                var (okUpd, updInfo) = RunPlesk(updateArgs);
                if (!okUpd)
                    return new InstallResult(false, "Plesk không nạp được chứng chỉ: " + Short(certInfo + " " + updInfo), steps);
            }
            steps.Add($"Nạp chứng chỉ \"{certName}\" vào kho của {bare}");

            // 2) Gán cho tên miền, đúng tên miền gốc (Plesk không cho gán vào *.x.com).
            var (okAssign, assignInfo) = RunPlesk($"bin site --update {bare} -ssl true -certificate-name \"{certName}\"");
            // If the site update fails, a subscription update is tried with the same certificate
            // name. If that also fails, the result returns with the load step already listed,
            // showing that the certificate was loaded but not assigned.
            if (!okAssign)
            {
                // Trên một số bản Plesk, đăng ký (subscription) mới cầm SSL thay vì site.
                var (okSub, subInfo) = RunPlesk($"bin subscription --update {bare} -certificate-name \"{certName}\"");
                if (!okSub)
                    return new InstallResult(false, "Nạp được chứng chỉ nhưng không gán được cho tên miền: " + Short(assignInfo + " " + subInfo), steps);
            }
            steps.Add("Gán cho tên miền " + bare);

            AppLog.Info("Plesk: " + string.Join("; ", steps), "plesk");
            // The success message and the step list carry the same two entries joined by
            // semicolons.
            return new InstallResult(true, string.Join("; ", steps), steps);
        }
        catch (Exception ex)
        {
            AppLog.Error("Cài chứng chỉ qua Plesk thất bại", ex, "plesk");
            return new InstallResult(false, "Lỗi Plesk: " + ex.Message, steps);
        }
        finally
        {
            // Deletion errors are ignored so that cleanup never replaces the method's result.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Empty strings fail. For example, example.com and my_site-1.example pass, while a name
    /// containing a space, a quote or an asterisk fails; letters from any script count as letters.
    /// </summary>
    private static bool IsPlainDomain(string s) =>
        !string.IsNullOrEmpty(s) && s.All(ch => char.IsLetterOrDigit(ch) || ch is '.' or '-' or '_');

    private static string Short(string s)
    {
        // Line breaks become spaces and the text is cut to its first 300 characters, which keeps
        // log lines and messages on a single line.
        var t = s.Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length <= 300 ? t : t[..300];
    }

    private (bool, string) RunPlesk(string arguments)
    {
        var exe = PleskExe;
        if (exe == null) return (false, "không có plesk.exe");
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi);
            if (p == null) return (false, "không chạy được plesk.exe");
            // Both streams are read asynchronously before waiting, so a child that fills one pipe
            // buffer cannot stall while this side waits for it to exit.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // After 120 seconds the whole process tree is killed and a timeout message is
            // returned; the exit code is not read in that case.
            if (!p.WaitForExit(120_000)) { try { p.Kill(true); } catch { } return (false, "plesk.exe quá thời gian chờ (120s)"); }
            // Stdout and stderr are joined with a newline and trimmed. Success depends only on an
            // exit code of zero, and the text is returned either way for callers to parse or
            // report.
            var all = (stdout.Result + "\n" + stderr.Result).Trim();
            AppLog.Debug($"plesk {arguments} -> mã {p.ExitCode}: {Short(all)}", "plesk");
            return (p.ExitCode == 0, all);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
