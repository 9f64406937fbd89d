/*
 * Finds Apache installations on Windows, reports their domains and HTTPS diagnostics, and points
 * their SSL certificate directives at PEM files. Instances merges three discovery sources: Windows
 * services, live processes, and fixed install folders. It drops duplicates by config file path,
 * and every other public method starts from it. ConfigFiles walks the main config plus its Include
 * and IncludeOptional files, and KnownDomains, ChanDoan and Install all scan that set. Install
 * writes the PEM files once and rewrites matching VirtualHost blocks through UpdateVirtualHosts,
 * keeping backups. It then runs httpd -t, restores the backups on a failed test or an exception,
 * and finally restarts the service.
 */
using System.IO;
using System.Text.RegularExpressions;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Apps;

/// <summary>
/// Apache HTTP Server. Cấu hình Apache là một mớ directive rời rạc theo từng VirtualHost, nên
/// nguyên tắc là: chỉ đổi SSLCertificateFile/SSLCertificateKeyFile/SSLCertificateChainFile (trỏ về
/// các file PEM do agent ghi) + kiểm `httpd -t` trước khi restart.
/// </summary>
public sealed class ApacheInstaller : IAppCertInstaller
{
    public string Name => "Apache HTTP Server";
    /// <summary>
    /// Enabled only reflects the Apache flag of the settings passed to the constructor; Detect,
    /// KnownDomains and Install here do not read it.
    /// </summary>
    public bool Enabled => _cfg.Apache;
    private readonly OtherAppsSettings _cfg;
    public ApacheInstaller(OtherAppsSettings cfg) => _cfg = cfg;

    /// <summary>
    /// One discovered installation. ServiceName is empty when it was found from a process or a
    /// common folder rather than a Windows service, and that later decides whether Install can
    /// restart it.
    /// </summary>
    private sealed record ApacheInstance(string ServiceName, string Exe, string ServerRoot, string ConfigFile);

    /// <summary>
    /// Fixed folders probed when no service or running process exposes an installation; ExpandRoots
    /// also looks one level below each one for versioned subfolders.
    /// </summary>
    private static readonly string[] CommonRoots =
        [@"C:\Apache24", @"C:\Apache22", @"C:\xampp\apache", @"C:\wamp64\bin\apache", @"C:\wamp\bin\apache",
         @"C:\laragon\bin\apache", @"C:\Bitnami"];

    /// <summary>
    /// Sources are tried in this order: services, then live processes, then common folders. An
    /// installation seen by several sources therefore keeps its first entry, which is the one
    /// carrying a service name. seenConf compares config paths case-insensitively, so two spellings
    /// differing only in case count once. Installations without a config file are dropped.
    /// </summary>
    private static List<ApacheInstance> Instances()
    {
        var list = new List<ApacheInstance>();
        var seenConf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in WebServerCommon.FindServices("httpd.exe"))
        {
            var root = ServerRootFrom(w.ImagePath, w.Exe);
            var conf = FindConfig(root, w.ImagePath);
            if (conf is not null && seenConf.Add(conf)) list.Add(new ApacheInstance(w.ServiceName, w.Exe, root, conf));
        }

        // Apache đang chạy nhưng không tìm được qua dịch vụ: lấy đường dẫn exe từ tiến trình
        // đang nghe cổng 443 và từ các tiến trình httpd.exe đang chạy.
        var liveExes = new List<string>();
        // Failures while querying port owners or running processes are swallowed, so discovery
        // continues with the remaining sources.
        try
        {
            liveExes.AddRange(PortOwner.Listeners(443).Where(l => l.Kind == PortOwnerKind.Apache && l.ExePath != "")
                .Select(l => l.ExePath));
        }
        catch { }
        try { liveExes.AddRange(PortOwner.RunningExes("httpd.exe")); }
        catch { }
        foreach (var exe in liveExes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // No command line is available for live processes, so the root is derived from the exe
            // location and the config is searched under that root.
            var root = ServerRootFrom("", exe);
            var conf = FindConfig(root, "");
            if (conf is not null && seenConf.Add(conf)) list.Add(new ApacheInstance("", exe, root, conf));
        }

        // Bản không cài dịch vụ (XAMPP/Laragon thủ công) hoặc dịch vụ đã Stop: tìm ở vị trí hay gặp.
        foreach (var r in CommonRoots)
            foreach (var root in ExpandRoots(r))
            {
                var exe = WebServerCommon.FindFirstExisting(Path.Combine(root, "bin", "httpd.exe"));
                if (exe is null) continue;
                var conf = FindConfig(root, "");
                if (conf is not null && seenConf.Add(conf)) list.Add(new ApacheInstance("", exe, root, conf));
            }
        return list;
    }

    private static IEnumerable<string> ExpandRoots(string dir)
    {
        // A folder with its own bin is itself a root. Otherwise each direct subfolder containing
        // bin, or containing apache2\bin, is a root; for example, X\<version>\bin yields
        // X\<version>.
        if (Directory.Exists(Path.Combine(dir, "bin"))) { yield return dir; yield break; }
        if (!Directory.Exists(dir)) yield break;
        foreach (var sub in Directory.GetDirectories(dir))
        {
            if (Directory.Exists(Path.Combine(sub, "bin"))) yield return sub;       // laragon\bin\apache\<version>
            else if (Directory.Exists(Path.Combine(sub, "apache2", "bin"))) yield return Path.Combine(sub, "apache2"); // Bitnami\<stack>\apache2
        }
    }

    private static string ServerRootFrom(string imagePath, string exe)
    {
        // Takes the -d argument from a service command line. For example, ...httpd.exe" -k
        // runservice -d "C:\Apache24" yields C:\Apache24, but only if that folder exists.
        // Otherwise it uses the parent of the exe folder, so C:\Apache24\bin\httpd.exe gives
        // C:\Apache24.
        var m = Regex.Match(imagePath, "-d\\s+\"?([^\"]+?)\"?(\\s|$)", RegexOptions.IgnoreCase);
        if (m.Success && Directory.Exists(m.Groups[1].Value)) return m.Groups[1].Value.TrimEnd('\\');
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe) ?? "", ".."));
    }

    private static string? FindConfig(string serverRoot, string imagePath)
    {
        // An existing -f argument ending in .conf wins. Otherwise the first existing file among
        // conf\httpd.conf and conf\apache.conf under the root is used; a null result makes
        // Instances skip the installation.
        var m = Regex.Match(imagePath, "-f\\s+\"?([^\"]+?\\.conf)\"?", RegexOptions.IgnoreCase);
        if (m.Success && File.Exists(m.Groups[1].Value)) return m.Groups[1].Value;
        return WebServerCommon.FindFirstExisting(Path.Combine(serverRoot, "conf", "httpd.conf"),
            Path.Combine(serverRoot, "conf", "apache.conf")); // một số bản dùng apache.conf
    }

    public bool Detect(out string version)
    {
        var insts = Instances();
        // Each instance is reported by its service name, or by the last folder of its root when it
        // has no service name, joined with ", ".
        version = insts.Count == 0 ? "" : string.Join(", ", insts.Select(i => string.IsNullOrWhiteSpace(i.ServiceName) ? Path.GetFileName(i.ServerRoot) : i.ServiceName));
        return insts.Count > 0;
    }

    /// <summary>ServerName/ServerAlias khai trong mọi tệp cấu hình của các bản Apache tìm thấy.</summary>
    public IEnumerable<string> KnownDomains()
    {
        // Every call re-runs discovery and reads all included files; files that cannot be read are
        // skipped.
        foreach (var inst in Instances())
            foreach (var file in ConfigFiles(inst))
            {
                string text; try { text = File.ReadAllText(file); } catch { continue; }
                foreach (Match m in Regex.Matches(text, @"^[ \t]*Server(?:Name|Alias)[ \t]+(?<v>[^\r\n#]+)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    foreach (var raw in m.Groups["v"].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var d = raw.Trim().TrimEnd(':').ToLowerInvariant();
                        var c = d.IndexOf(':'); if (c > 0) d = d[..c];
                        if (d.Contains('.') && !d.StartsWith("#")) yield return d;
                    }
            }
    }

    /// <summary>
    /// Lines starting with one of these directives are copied into each reported VirtualHost's
    /// diagnostics. LoadModule lines are included only for the SSL, shmcb cache and HTTP/2 modules.
    /// </summary>
    private static readonly Regex ChiThiChanDoan = new(
        "^[ \\t]*(?:<VirtualHost[^>]*>|</VirtualHost>|ServerName|ServerAlias|Listen|SSLEngine|SSLCertificateFile|" +
        "SSLCertificateKeyFile|SSLCertificateChainFile|SSLCACertificateFile|SSLProtocol|SSLCipherSuite|" +
        "SSLHonorCipherOrder|SSLUseStapling|Protocols|LoadModule[ \\t]+(?:ssl_module|socache_shmcb_module|http2_module))\\b[^\\r\\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Chẩn đoán cấu hình HTTPS của từng bản Apache: phiên bản, kết quả httpd -t, các Listen,
    /// chỉ thị SSL/VirtualHost liên quan và tóm tắt các tệp chứng chỉ được trỏ tới.
    /// </summary>
    public static List<Dictionary<string, object?>> ChanDoan(IReadOnlyCollection<string> domains)
    {
        var list = new List<Dictionary<string, object?>>();
        // Each instance gets one entry holding the -v output, the httpd -t exit code and text
        // (using the same root and config that Install tests), every Listen line prefixed by its
        // file name, the reported VirtualHost blocks, and a PEM summary for each referenced
        // certificate file.
        foreach (var inst in Instances())
        {
            var version = WebServerCommon.Run(inst.Exe, "-v");
            var test = WebServerCommon.Run(inst.Exe, $"-t -d \"{inst.ServerRoot}\" -f \"{inst.ConfigFile}\"");
            var hosts = new List<Dictionary<string, object?>>();
            var certFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var listens = new List<string>();
            foreach (var file in ConfigFiles(inst))
            {
                string text;
                try { text = File.ReadAllText(file); } catch { continue; }
                foreach (Match listen in Regex.Matches(text, @"^[ \t]*Listen[ \t]+[^\r\n#]+", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    listens.Add(Path.GetFileName(file) + ": " + listen.Value.Trim());
                foreach (Match block in Regex.Matches(text, @"<VirtualHost[^>]*>.*?</VirtualHost>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    var b = block.Value;
                    var names = Regex.Matches(b, @"^[ \t]*Server(?:Name|Alias)[ \t]+(?<v>[^\r\n#]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                        .SelectMany(x => x.Groups["v"].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        .Select(x => x.Trim().ToLowerInvariant().Split(':')[0]).ToList();
                    // A block counts as SSL when it mentions SSLEngine anywhere or contains
                    // ":443", as in <VirtualHost *:443>.
                    var hasSsl = b.IndexOf("SSLEngine", StringComparison.OrdinalIgnoreCase) >= 0 || b.IndexOf(":443", StringComparison.Ordinal) >= 0;
                    var hasMatchingDomain = names.Any(n => domains.Any(d => CertTools.DomainMatches(d, n)));
                    // A block is reported when one of its names matches a requested domain, or
                    // when it is SSL and declares no names. A named SSL block for another site is
                    // skipped, and so is any non-SSL block without a match.
                    if (!hasMatchingDomain && (!hasSsl || names.Count != 0)) continue;
                    var relevant = ChiThiChanDoan.Matches(b).Select(x => x.Value.Trim()).ToList();
                    foreach (Match p in Regex.Matches(b, "^[ \\t]*SSLCertificate(?:Chain)?File[ \\t]+\"?(?<p>[^\"\\r\\n#]+)\"?", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    {
                        // Relative certificate paths resolve against ServerRoot, so conf/ssl/a.crt
                        // becomes ServerRoot\conf\ssl\a.crt. The set keeps each file once across
                        // all blocks of the instance.
                        var path = p.Groups["p"].Value.Trim().Replace('/', '\\');
                        if (!Path.IsPathRooted(path)) path = Path.Combine(inst.ServerRoot, path);
                        certFiles.Add(path);
                    }
                    hosts.Add(new() { ["tep"] = file, ["khop_ten_mien"] = hasMatchingDomain, ["chi_thi"] = relevant });
                }
            }
            var tep = new List<object?>();
            foreach (var f in certFiles) tep.Add(new Dictionary<string, object?> { ["tep"] = f, ["chung_chi"] = CertTools.TomTatPem(f) });
            list.Add(new()
            {
                ["dich_vu"] = inst.ServiceName, ["exe"] = inst.Exe, ["phien_ban"] = version.Output.Trim(), ["tep_cau_hinh"] = inst.ConfigFile, ["listen"] = listens,
                ["kiem_cau_hinh"] = new Dictionary<string, object?> { ["ma_thoat"] = test.Code, ["ket_qua"] = test.Output.Trim() },
                ["virtualhost"] = hosts, ["tep_chung_chi"] = tep });
        }
        return list;
    }

    /// <summary>
    /// Breadth-first walk from the main config. Missing files and files already seen are skipped,
    /// which stops include cycles. A file is yielded before it is read, so an unreadable file is
    /// still listed but its includes are not followed.
    /// </summary>
    private static IEnumerable<string> ConfigFiles(ApacheInstance inst)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(inst.ConfigFile);
        while (queue.Count > 0)
        {
            var file = queue.Dequeue();
            if (!File.Exists(file) || !seen.Add(file)) continue;
            yield return file;
            string text;
            try { text = File.ReadAllText(file); } catch { continue; }
            foreach (Match m in Regex.Matches(text, "^[ \\t]*Include(?:Optional)?[ \\t]+\"?(?<p>[^\"\\r\\n#]+)\"?",
                RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                // Quotes are excluded by the pattern and forward slashes become backslashes before
                // the path is combined.
                var raw = m.Groups["p"].Value.Trim().Replace('/', '\\');
                // Apache resolve Include tương đối theo ServerRoot, KHÔNG theo thư mục của tệp
                // hiện tại.
                if (!Path.IsPathRooted(raw)) raw = Path.Combine(inst.ServerRoot, raw);
                var dir = Path.GetDirectoryName(raw) ?? inst.ServerRoot;
                var pattern = Path.GetFileName(raw);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var inc in pattern.Contains('*') ? Directory.GetFiles(dir, pattern) : new[] { raw })
                        if (File.Exists(inc)) queue.Enqueue(inc);
                }
                catch { }
            }
        }
    }

    public InstallResult Install(CertInstallRequest request)
    {
        var done = new List<string>(); var log = new List<string>();
        var insts = Instances();
        if (insts.Count == 0) return new(false, "Không thấy Apache trên máy.", done);
        var domain = request.Domains.FirstOrDefault() ?? "";
        // The PEM files are written once, named from the first requested domain or an empty
        // string, and every instance below shares them.
        var (certFile, keyFile, chainFile) = WebServerCommon.WritePem("apache", domain, request.CrtPem, request.CaPem, request.KeyPem);

        foreach (var inst in insts)
        {
            // Holds only the files actually rewritten, each with its backup, so a rollback touches
            // nothing else.
            var edited = new List<(string File, string Backup)>();
            var changedFiles = 0;
            try
            {
                foreach (var file in ConfigFiles(inst))
                {
                    string text; try { text = File.ReadAllText(file); } catch { continue; }
                    // Files that never mention SSLCertificateFile are left alone, so no SSL
                    // directives are added to plain HTTP configs.
                    if (text.IndexOf("SSLCertificateFile", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var updated = UpdateVirtualHosts(text, request.Domains, certFile, keyFile, chainFile, out var changedBlocks);
                    if (changedBlocks == 0) continue;
                    // Khối đã trỏ vào tệp của agent (cài lại / cấp lại): không sửa, nhưng vẫn kiểm và nạp lại.
                    if (updated == text) { changedFiles += changedBlocks; log.Add($"{Path.GetFileName(file)}: {changedBlocks} khối VirtualHost đã dùng tệp chứng chỉ của agent"); continue; }
                    // The backup is taken before writing so that both the failed-test path and the
                    // catch path can copy it back.
                    var bak = WebServerCommon.Backup(file);
                    File.WriteAllText(file, updated, new System.Text.UTF8Encoding(false));
                    edited.Add((file, bak));
                    changedFiles += changedBlocks;
                    log.Add($"{Path.GetFileName(file)}: cập nhật {changedBlocks} khối VirtualHost");
                }
                // changedFiles also counts blocks that already pointed at the agent files, so a
                // reinstall still reaches the test and the restart.
                if (changedFiles == 0)
                {
                    log.Add(inst.ServerRoot + ": không thấy VirtualHost nào khai chứng chỉ cho " + domain);
                    continue;
                }
                var test = WebServerCommon.Run(inst.Exe, $"-t -d \"{inst.ServerRoot}\" -f \"{inst.ConfigFile}\"");
                // The new config is kept if httpd -t exits with 0 or its output contains "Syntax
                // OK". Otherwise every edited file is restored from its backup, and the instance
                // is not added to done.
                if (test.Code != 0 && !test.Output.Contains("Syntax OK", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (f, bak) in edited) File.Copy(bak, f, true);
                    log.Add(inst.ServerRoot + ": cấu hình sai sau khi sửa nên đã khôi phục bản cũ (" + test.Output.Split('\n').FirstOrDefault() + ")");
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(inst.ServiceName))
                {
                    var r = WebServerCommon.RestartService(inst.ServiceName);
                    log.Add(r.Message);
                    // Khởi động lại qua trình quản lý dịch vụ không thành công: để httpd tự nạp
                    // lại bằng -k restart.
                    if (!r.Ok)
                    {
                        var re = WebServerCommon.Run(inst.Exe, "-k restart -n \"" + inst.ServiceName + "\"");
                        log.Add(re.Code == 0 ? "đã nạp lại bằng httpd -k restart" : "httpd -k restart lỗi: " + re.Output);
                    }
                }
                else log.Add("Apache (" + inst.Exe + ") chạy không qua dịch vụ Windows — hãy khởi động lại thủ công để áp dụng (XAMPP/Wamp: bấm Stop rồi Start Apache trong Control Panel)");
                // Added whether or not the restart succeeded. The overall result is a success when
                // at least one instance reaches this line.
                done.Add(inst.ServerRoot);
            }
            catch (Exception ex)
            {
                // Each restore in the catch is guarded separately, so one failed copy does not
                // stop the others.
                foreach (var (f, bak) in edited) { try { File.Copy(bak, f, true); } catch { } }
                log.Add(inst.ServerRoot + ": lỗi " + ex.Message + " (đã khôi phục cấu hình)");
            }
        }
        return new(done.Count > 0, string.Join("; ", log), done);
    }

    /// <summary>
    /// Matches each VirtualHost non-greedily. Blocks without SSLCertificateFile are returned
    /// untouched, and so are blocks whose names all belong to other domains.
    /// </summary>
    private static string UpdateVirtualHosts(string text, List<string> domains, string certFile, string keyFile, string chainFile, out int blocks)
    {
        var changedBlocks = 0;
        var result = new Regex("<VirtualHost[^>]*>.*?</VirtualHost>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Replace(text, m =>
            {
                var block = m.Value;
                if (block.IndexOf("SSLCertificateFile", StringComparison.OrdinalIgnoreCase) < 0) return block;
                var names = new List<string>();
                foreach (Match sn in Regex.Matches(block, "^[ \\t]*Server(?:Name|Alias)[ \\t]+(?<v>[^\\r\\n#]+)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    foreach (var raw in sn.Groups["v"].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var d = raw.Trim().ToLowerInvariant(); var c = d.IndexOf(':'); if (c > 0) d = d[..c];
                        if (d.Contains('.')) names.Add(d);
                    }
                // VirtualHost không khai tên miền nào (ServerName/ServerAlias) cũng được cập nhật chứng chỉ.
                if (names.Count != 0 && !names.Any(n => domains.Any(d => CertTools.DomainMatches(d, n)))) return block;
                // A block is counted when the certificate and key replacements together return a
                // positive number. The chain directive is also written with addIfMissing, but its
                // return value is not counted.
                var replaced = WebServerCommon.ReplaceDirective(ref block, "SSLCertificateFile", certFile, addIfMissing: true)
                    + WebServerCommon.ReplaceDirective(ref block, "SSLCertificateKeyFile", keyFile, addIfMissing: true);
                WebServerCommon.ReplaceDirective(ref block, "SSLCertificateChainFile", chainFile, addIfMissing: true);
                if (replaced > 0) changedBlocks++;
                return block;
            });
        blocks = changedBlocks;
        return result;
    }
}
