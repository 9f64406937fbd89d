/*
 * Reads and edits the local IIS configuration through ServerManager from
 * Microsoft.Web.Administration, opening a new ServerManager in each IIS-touching member and
 * disposing it before return. ListSites gathers per-site host names, HTTPS state, certificate
 * thumbprint and expiry, and ResolveWebRoot picks a physical path from that list. ChanDoan builds
 * a diagnostic report from the site bindings plus filtered output of "netsh http show sslcert".
 * InstallCertificate puts a certificate hash into the HTTPS bindings of matching, non-excluded
 * sites and commits once at the end. Failures are logged or returned as data rather than thrown.
 */
using CyreLor.Core.Apps;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using Microsoft.Web.Administration;

namespace CyreLor.Core.Servers;

/// <summary>
/// Ứng dụng web IIS: tự gán chứng chỉ vào binding HTTPS — idempotent.
/// Không áp SSL Offloading; tuân thủ danh sách “không đụng tới”.
/// Cần Administrator.
/// </summary>
public sealed class IisManager : IWebHostManager
{
    /// <summary>
    /// Settings read here: Enabled, ExcludeSites, UseSni, CreateMissingBinding and HttpsPort.
    /// </summary>
    private readonly IisSettings _cfg;

    public IisManager(IisSettings cfg) => _cfg = cfg;

    public HostSource Source => HostSource.Iis;

    public bool IsAvailable
    {
        get
        {
            // A disabled setting returns before any ServerManager is created, so IIS is not
            // touched at all.
            if (!_cfg.Enabled) return false;
            try
            {
                using var mgr = new ServerManager();
                // Reading Sites.Count forces the configuration to load, so any exception while
                // loading is caught below and reported as unavailable.
                _ = mgr.Sites.Count;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Debug("IIS không khả dụng: " + ex.Message, "iis");
                return false;
            }
        }
    }

    public List<WebSiteInfo> ListSites()
    {
        // The catch at the end only logs, so a failure partway through returns the sites collected
        // so far.
        var result = new List<WebSiteInfo>();
        try
        {
            using var mgr = new ServerManager();
            foreach (Site site in mgr.Sites)
            {
                var hosts = new List<string>();
                bool hasHttps = false;
                string thumb = "";
                foreach (Binding b in site.Bindings)
                {
                    // Host names are trimmed, lowercased and deduplicated; a binding with an empty
                    // host adds nothing to the list.
                    string host = (b.Host ?? "").Trim().ToLowerInvariant();
                    if (host.Length > 0 && !hosts.Contains(host)) hosts.Add(host);
                    if (string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase))
                    {
                        hasHttps = true;
                        // With several HTTPS bindings on one site, the last one carrying a hash
                        // wins; ToHexString yields uppercase hex.
                        if (b.CertificateHash != null && b.CertificateHash.Length > 0)
                            thumb = Convert.ToHexString(b.CertificateHash);
                    }
                }
                DateTime? notAfter = null;
                if (thumb.Length > 0)
                {
                    // Expiry stays null when the thumbprint is not found in the store.
                    var c = CertTools.FindInStore(thumb);
                    if (c != null) notAfter = c.NotAfter;
                }
                string path = "";
                try
                {
                    // Path of the root virtual directory of the root application; any exception
                    // leaves it empty.
                    path = site.Applications["/"]?.VirtualDirectories["/"]?.PhysicalPath ?? "";
                }
                catch {}
                result.Add(new WebSiteInfo
                {
                    Name = site.Name,
                    Source = HostSource.Iis,
                    PhysicalPath = Environment.ExpandEnvironmentVariables(path),
                    Hosts = hosts,
                    HasHttps = hasHttps,
                    CertThumbprint = thumb,
                    CertNotAfter = notAfter,
                    Running = site.State == ObjectState.Started
                });
            }
        }
        catch (Exception ex) { AppLog.Error("Không đọc được danh sách site IIS", ex, "iis"); }
        return result;
    }

    /// <summary>Chẩn đoán kết nối qua cấu hình IIS: binding dùng chứng chỉ gì, và SSL binding gốc (netsh).</summary>
    public List<Dictionary<string, object?>> ChanDoan(IReadOnlyCollection<string> domains)
    {
        var sites = new List<Dictionary<string, object?>>();
        try
        {
            using var mgr = new ServerManager();
            // Sites are chosen by matching binding hosts against the requested domains; hosts are
            // trimmed but not lowercased here.
            var target = mgr.Sites.Where(s => s.Bindings.Any(b =>
                domains.Any(d => CertTools.DomainMatches(d, (b.Host ?? "").Trim())))).ToList();
            // With no matching host, every site that has an HTTPS binding is reported instead, so
            // the report is not empty.
            if (target.Count == 0)
                target = mgr.Sites.Where(s => s.Bindings.Any(b =>
                    string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var site in target)
            {
                var bindings = new List<object?>();
                foreach (Binding b in site.Bindings)
                {
                    string thumb = b.CertificateHash != null && b.CertificateHash.Length > 0
                        ? Convert.ToHexString(b.CertificateHash) : "";
                    bool sni = false;
                    // Bit 1 of sslFlags is the SNI flag; if reading or casting the attribute
                    // throws, sni stays false.
                    try
                    { sni = ((int)b.GetAttributeValue("sslFlags") & 1) == 1; }
                    catch { }
                    bindings.Add(new Dictionary<string, object?>
                    {
                        ["protocol"] = b.Protocol,
                        ["binding"] = b.BindingInformation,
                        ["host"] = b.Host,
                        ["sni"] = sni,
                        ["cert_thumbprint"] = thumb,
                        ["cert_store"] = b.CertificateStoreName,
                        ["chuoi_windows"] = thumb.Length > 0 ? CertTools.TomTatChuoiKho(thumb) : null
                    });
                }
                sites.Add(new Dictionary<string, object?>
                {
                    ["site"] = site.Name,
                    ["state"] = site.State.ToString(),
                    ["bindings"] = bindings
                });
            }
        }
        catch (Exception ex)
        {
            // An IIS read error becomes an entry under "loi", and the netsh part below still runs.
            sites.Add(new Dictionary<string, object?> { ["loi"] = "Không đọc được IIS: " + ex.Message });
        }

        // SSL binding của chính Windows (kèm App-ID) — mọi thứ đang lắng nghe cổng HTTPS.
        try
        {
            // Only stdout is used; the first tuple element is discarded.
            var (_, stdout) = WebServerCommon.Run(
                Path.Combine(Environment.SystemDirectory, "netsh.exe"), "http show sslcert", timeoutSec: 120);
            // Keeps just the trimmed lines starting with the five labels, in output order, so
            // entries of one SSL binding follow each other.
            var khoi = stdout.Split('\n').Select(x => x.Trim()).Where(x =>
                x.StartsWith("IP:port", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("Hostname:port", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("Certificate Hash", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("Application ID", StringComparison.OrdinalIgnoreCase) ||
                x.StartsWith("Certificate Store Name", StringComparison.OrdinalIgnoreCase)).ToList();
            sites.Add(new Dictionary<string, object?> { ["netsh_http_sslcert"] = khoi });
        }
        catch (Exception ex)
        {
            sites.Add(new Dictionary<string, object?> { ["netsh_loi"] = ex.Message });
        }
        // The list mixes per-site entries with one netsh entry or netsh error entry at the end.
        return sites;
    }

    /// <summary>Tìm thư mục vật lý của site IIS phục vụ domain (wildcard *.x.y cũng khớp đúng 1 nhãn).</summary>
    public string? ResolveWebRoot(string domain)
    {
        var sites = ListSites();
        // DomainMatches is tried with arguments in both orders, so a wildcard on either the site
        // host or the requested domain can match.
        WebSiteInfo? match = sites.FirstOrDefault(s => s.Hosts.Any(h => CertTools.DomainMatches(h, domain)))
                             ?? sites.FirstOrDefault(s => s.Hosts.Any(h => CertTools.DomainMatches(domain, h)));
        // A lone site with no host names at all is taken as the fallback match.
        if (match == null && sites.Count == 1 && sites[0].Hosts.Count == 0) match = sites[0];
        // A match with a blank physical path is treated as no result.
        return string.IsNullOrWhiteSpace(match?.PhysicalPath) ? null : match!.PhysicalPath;
    }

    public InstallResult InstallCertificate(string domain, CertInstallRequest request)
    {
        List<string> logs = new();
        try
        {
            // Spaces are stripped before decoding; a non-hex or odd-length thumbprint throws and
            // ends in the failure result below.
            byte[] hash = Convert.FromHexString(request.Thumbprint.Replace(" ", ""));
            using var mgr = new ServerManager();
            bool changed = false;
            foreach (Site site in mgr.Sites)
            {
                // Excluded site names are compared case-insensitively and skip the whole site.
                if (_cfg.ExcludeSites.Any(x => string.Equals(x, site.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    AppLog.Debug($"Bỏ qua site {site.Name} (nằm trong danh sách không đụng tới)", "iis");
                    continue;
                }
                // Distinct lowercased host names of the site, across all its bindings and
                // protocols.
                var siteHosts = site.Bindings.Select(b => (b.Host ?? "").Trim().ToLowerInvariant())
                                             .Where(h => h.Length > 0).Distinct().ToList();
                // So theo host: chứng chỉ wildcard thì so nguyên văn không
                // bắt được *.site.vn — phải gọi DomainMatches mới khớp được giữa hai host.
                if (!siteHosts.Any(h => request.Domains.Any(d => CertTools.DomainMatches(d, h)))) continue;

                // Each matching host is handled on its own, so one site may get several HTTPS
                // bindings updated or created.
                foreach (string host in siteHosts.Where(h => request.Domains.Any(d => CertTools.DomainMatches(d, h))))
                {
                    Binding? existing = site.Bindings.FirstOrDefault(b =>
                        string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals((b.Host ?? "").Trim(), host, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        // A binding already holding this certificate is left as is, so running
                        // again with the same thumbprint changes nothing.
                        if (existing.CertificateHash == null ||
                            !Convert.ToHexString(existing.CertificateHash).Equals(request.Thumbprint, StringComparison.OrdinalIgnoreCase))
                        {
                            // "MY" is the Personal certificate store.
                            existing.CertificateStoreName = "MY";
                            existing.CertificateHash = hash;
                            // SNI is only ever added here; an existing SNI flag is never cleared.
                            if (_cfg.UseSni) existing.SslFlags |= SslFlags.Sni;
                            changed = true;
                            logs.Add($"{site.Name}: cập nhật binding https cho {host}");
                        }
                        else logs.Add($"{site.Name}: binding https cho {host} đã dùng chứng chỉ này");
                    }
                    else if (_cfg.CreateMissingBinding)
                    {
                        // Binding info is address:port:host, e.g. HttpsPort 443 and host
                        // shop.site.vn give "*:443:shop.site.vn" on all addresses.
                        string info = $"*:{_cfg.HttpsPort}:{host}";
                        Binding nb = site.Bindings.Add(info, hash, "MY");
                        if (_cfg.UseSni) nb.SslFlags |= SslFlags.Sni;
                        changed = true;
                        logs.Add($"{site.Name}: tạo binding https mới cho {host}");
                    }
                }
            }
            // One commit writes all edits together; when nothing changed, nothing is written.
            if (changed) mgr.CommitChanges();
            // Empty logs mean no host produced any action (no match, or a missing binding while
            // creation is off); the "already uses" case still counts as success.
            if (logs.Count == 0)
                return new InstallResult(false, "Không tìm thấy site IIS nào phục vụ " + domain + ".", logs);

            AppLog.Info("IIS: " + string.Join("; ", logs), "iis");
            return new InstallResult(true, string.Join("; ", logs), logs);
        }
        catch (Exception ex)
        {
            // An exception before the commit leaves IIS unchanged; the log lines gathered so far
            // are still returned.
            AppLog.Error("Gán chứng chỉ vào IIS thất bại (" + domain + ")", ex, "iis");
            return new InstallResult(false, "Lỗi IIS: " + ex.Message, logs);
        }
    }
}
