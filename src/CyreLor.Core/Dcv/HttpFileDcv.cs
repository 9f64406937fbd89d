/*
 * Places a CA's HTTP validation file under .well-known/pki-validation in every web root found for
 * a domain, checks over HTTP that it is served, and deletes it again. WebRootsFor merges
 * configured extra roots with roots reported by available web host managers, and PlaceFile and
 * Cleanup both walk those roots. Every file path built from the challenge's file name goes through
 * PathInFolder. SelfTestAsync reuses one HttpClient created per instance and fetches the same
 * /.well-known/pki-validation/<name> layout that PlaceFile writes.
 */
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Dcv;

/// <summary>
/// Detail holds the newline-joined written paths on success or the per-URL errors from a failed
/// self-test.
/// </summary>
public sealed record DcvActionResult(bool Success, string Message, string? Detail = null);

/// <summary>
/// HTTP-01: đặt file xác thực của nhà cung cấp CA vào .well-known/pki-validation/&lt;tên&gt; trong webroot.
/// </summary>
public sealed class HttpFileDcv
{
    private readonly ConfigStore _cfg;
    /// <summary>
    /// Each manager is asked for a web root only while its IsAvailable is true.
    /// </summary>
    private readonly IEnumerable<IWebHostManager> _hosts;
    private readonly HttpClient _http;

    public HttpFileDcv(ConfigStore cfg, IEnumerable<IWebHostManager> hosts)
    {
        _cfg = cfg; _hosts = hosts;
        var h = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        // One client per instance with a 20 second timeout, following up to five redirects, so an
        // http URL redirected to https still counts.
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CyreLor/1.0 (dcv-selftest)");
    }

    /// <summary>Tất cả webroot khả dụng cho domain: cấu hình thủ công + các máy chủ web trên máy, không trùng lặp.</summary>
    public IEnumerable<string> WebRootsFor(string domain)
    {
        // A wildcard is reduced to its base name, so "*.example.com" looks up and serves from
        // "example.com".
        var bare = domain.StartsWith("*.") ? domain[2..] : domain;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A configured key is taken if CertTools.DomainMatches accepts it or it equals the bare
        // domain ignoring case, and only folders that exist are yielded.
        foreach (var kv in _cfg.Current.Dcv.ExtraWebRoots)
            if (CertTools.DomainMatches(kv.Key, bare) || kv.Key.Equals(bare, StringComparison.OrdinalIgnoreCase))
                if (Directory.Exists(kv.Value) && seen.Add(kv.Value)) yield return kv.Value;
        foreach (var h in _hosts.Where(h => h.IsAvailable))
        {
            string? r = null;
            // A manager that throws is logged at debug level and skipped, so the other managers
            // are still asked.
            try { r = h.ResolveWebRoot(bare); } catch (Exception ex) { AppLog.Debug($"Không dò được webroot từ {h.Source}: {ex.Message}", "dcv"); }
            // The seen set spans both sources, so a folder that is both configured and reported is
            // yielded once, config first.
            if (!string.IsNullOrWhiteSpace(r) && Directory.Exists(r) && seen.Add(r)) yield return r;
        }
    }

    /// <summary>Ghi file xác thực vào mọi webroot khả dụng và đặt web.config để IIS phục vụ thư mục pki-validation.</summary>
    public DcvActionResult PlaceFile(string domain, DcvChallenge challenge)
    {
        if (!challenge.HasHttp) return new DcvActionResult(false, "Nhà cung cấp chưa trả tên file/nội dung xác thực.");
        // Materialized once because WebRootsFor is a lazy iterator that rereads config and hosts
        // each time it is enumerated.
        var roots = WebRootsFor(domain).ToList();
        if (roots.Count == 0)
            return new DcvActionResult(false, $"Không tìm thấy thư mục web của {domain} trên máy chủ này. Hãy khai báo thủ công trong Cấu hình → Xác thực.");
        var written = new List<string>();
        // Roots are handled independently: a failing root is logged and the rest still get the
        // file, and the call succeeds if at least one was written.
        foreach (var root in roots)
        {
            try
            {
                var dir = Path.Combine(root, ".well-known", "pki-validation");
                Directory.CreateDirectory(dir);
                var path = PathInFolder(dir, challenge.FileName);
                // Content is trimmed and given exactly one trailing newline, written as UTF-8
                // without BOM so no extra bytes precede the token.
                File.WriteAllText(path, challenge.FileContent.Trim() + "\n", new System.Text.UTF8Encoding(false));

                EnsureIisServesFolder(dir);
                written.Add(path);
            }
            catch (Exception ex) { AppLog.Warn("Không ghi được file xác thực vào " + root + ": " + ex.Message, "dcv"); }
        }
        if (written.Count == 0)
            return new DcvActionResult(false, "Không ghi được file xác thực (kiểm tra quyền thư mục web).");
        AppLog.Info($"Đã đặt file xác thực {challenge.FileName} cho {domain} tại: {string.Join(" | ", written)}", "dcv");
        return new DcvActionResult(true, $"Đã đặt {written.Count} file xác thực.", string.Join("\n", written));
    }

    /// <summary>Ghép tên file vào thư mục và bảo đảm đường dẫn kết quả vẫn nằm trong thư mục đó.</summary>
    private static string PathInFolder(string dir, string fileName)
    {
        // Forcing exactly one trailing separator stops a sibling such as "pki-validation2" from
        // passing the prefix test. For example, the name "..\x" resolves outside the folder and
        // throws.
        var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        // An empty name resolves to the folder itself, so the equal length is rejected as well.
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || full.Length == baseDir.Length)
            throw new InvalidOperationException("Tên file xác thực không hợp lệ: " + fileName);
        return full;
    }

    /// <summary>IIS mặc định không phục vụ file không đuôi và ẩn .well-known — ghi web.config cho phép phục vụ file tĩnh trong thư mục pki-validation.</summary>
    private static void EnsureIisServesFolder(string dir)
    {
        try
        {
            var cfg = Path.Combine(dir, "web.config");
            // An existing web.config is left untouched, so a site's own rules there are never
            // overwritten.
            if (File.Exists(cfg)) return; // đã có thì thôi
            File.WriteAllText(cfg, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<configuration>\n" +
                "  <system.webServer>\n" +
                "    <staticContent>\n" +
                "      <remove fileExtension=\".\" />\n" +
                "      <mimeMap fileExtension=\".\" mimeType=\"text/plain\" />\n" +
                "      <remove fileExtension=\".txt\" />\n" +
                "      <mimeMap fileExtension=\".txt\" mimeType=\"text/plain\" />\n" +
                "    </staticContent>\n" +
                "    <handlers>\n" +
                "      <clear />\n" +
                "      <add name=\"StaticFile\" path=\"*\" verb=\"GET,HEAD\" modules=\"StaticFileModule\" resourceType=\"Either\" requireAccess=\"Read\" />\n" +
                "    </handlers>\n" +
                "    <security>\n" +
                "      <requestFiltering>\n" +
                "        <hiddenSegments>\n" +
                "          <remove segment=\".well-known\" />\n" +
                "        </hiddenSegments>\n" +
                "      </requestFiltering>\n" +
                "    </security>\n" +
                "  </system.webServer>\n" +
                "</configuration>", new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { AppLog.Debug("Không tạo được web.config cho thư mục xác thực: " + ex.Message, "dcv"); }
    }

    /// <summary>Tự gọi URL vừa đặt để xác nhận file xác thực được phục vụ đúng nội dung.</summary>
    public async Task<DcvActionResult> SelfTestAsync(string domain, DcvChallenge challenge, CancellationToken ct = default)
    {
        var bare = domain.StartsWith("*.") ? domain[2..] : domain;
        var expect = challenge.FileContent.Trim();
        var urls = new List<string>();
        // The provider's link is tried first, then http and then https on the bare domain;
        // Distinct drops any repeat.
        if (!string.IsNullOrWhiteSpace(challenge.Link)) urls.Add(challenge.Link);
        urls.Add($"http://{bare}/.well-known/pki-validation/{challenge.FileName}");
        urls.Add($"https://{bare}/.well-known/pki-validation/{challenge.FileName}");
        var errors = new List<string>();
        foreach (var url in urls.Distinct())
        {
            try
            {
                using var resp = await _http.GetAsync(url, ct);
                // The body is read and trimmed before the status check, because only the status
                // decides whether the content is compared.
                var body = (await resp.Content.ReadAsStringAsync(ct)).Trim();
                if (!resp.IsSuccessStatusCode)
                {
                    errors.Add($"{url} → HTTP {(int)resp.StatusCode}");
                    continue;
                }
                // Matching the first lines is enough. For example, expected "token\nline2" and
                // served "token" pass because both first lines are "token".
                if (!string.Equals(body, expect, StringComparison.Ordinal)
                    && !string.Equals(body.Split('\n', StringSplitOptions.None)[0].Trim(),
                                      expect.Split('\n', StringSplitOptions.None)[0].Trim(), StringComparison.Ordinal))
                {
                    errors.Add($"{url} → nội dung không khớp");
                    continue;
                }
                // The first URL that passes ends the test, and the remaining URLs are not fetched.
                return new DcvActionResult(true, $"Tự kiểm tra đạt: {url}");
            }
            catch (Exception ex) { errors.Add($"{url} → {ex.Message}"); }
        }
        return new DcvActionResult(false, "Tự kiểm tra file xác thực chưa đạt.", string.Join("\n", errors));
    }

    /// <summary>
    /// Roots are looked up again here, so only the roots found now are cleaned. Any error is
    /// swallowed, including an invalid file name, and web.config is left in place.
    /// </summary>
    public void Cleanup(string domain, DcvChallenge challenge)
    {
        foreach (var root in WebRootsFor(domain))
        {
            try
            {
                var path = PathInFolder(Path.Combine(root, ".well-known", "pki-validation"), challenge.FileName);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
