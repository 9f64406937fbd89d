/*
 * Finds Nginx-family installs on Windows and points the TLS server blocks in their configs at
 * freshly written certificate files. Instances come from three places in turn: registered
 * services, running processes, and a fixed list of folders. They are deduplicated by config file
 * path. Install walks each instance's main config and its includes, rewrites the ssl_certificate
 * and ssl_certificate_key lines in matching server blocks, and backs up each changed file. It then
 * runs a syntax check and either reloads or restores the backups. KnownDomains reads the same
 * include tree to report server names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Apps;

public sealed class NginxInstaller : IAppCertInstaller
{
    private readonly OtherAppsSettings _cfg;
    public NginxInstaller(OtherAppsSettings cfg) => _cfg = cfg;

    public string Name => "Nginx";
    public bool Enabled => _cfg.Nginx;

    private static readonly string[] CommonRoots =
    [
        @"C:\nginx", @"C:\tools\nginx", @"C:\openresty", @"C:\laragon\bin\nginx",
        @"C:\wamp64\bin\nginx", @"C:\Program Files\nginx", @"C:\Program Files (x86)\nginx",
        @"C:\tengine", @"C:\angie"
    ];

    private sealed record NginxInstance(string ServiceName, string Exe, string Prefix, string ConfigFile);

    /// <summary>
    /// Services are scanned first, then running processes, then CommonRoots. Because `seen` holds
    /// config paths, the first source to claim a config keeps it, so an instance started as a
    /// service keeps its service name and is not listed again as a process or folder.
    /// </summary>
    private static List<NginxInstance> Instances()
    {
        var list = new List<NginxInstance>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (svc, imagePath, exe) in WebServerCommon.FindServices("nginx.exe", "openresty.exe", "angie.exe"))
        {
            // prefix: lấy từ "-p" trong ImagePath, nếu không thì thư mục chứa exe.
            var prefix = PrefixFrom(imagePath, exe);
            var conf = FindConfig(prefix, imagePath);
            // A candidate whose config cannot be found is dropped, even when its exe exists.
            if (conf == null || !seen.Add(conf)) continue;
            list.Add(new NginxInstance(svc, exe, prefix, conf));
        }
        // tiến trình đang chạy (tự khởi động bằng tay)
        var exes = new List<string>();
        // A failure while listing processes only skips this source; services and folders are still
        // searched.
        try { foreach (var n in new[] { "nginx.exe", "openresty.exe", "angie.exe" }) exes.AddRange(Servers.PortOwner.RunningExes(n)); }
        catch { /* bỏ qua */ }
        foreach (var exe in exes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var prefix = PrefixFrom("", exe);
            var conf = FindConfig(prefix, "");
            if (conf == null || !seen.Add(conf)) continue;
            // Processes have no service name, so reload failures for them cannot fall back to a
            // service restart.
            list.Add(new NginxInstance("", exe, prefix, conf));
        }
        foreach (var root in CommonRoots)
            foreach (var dir in Expand(root))
            {
                // The first of the three layouts that exists wins: exe in the root, in bin, or in
                // nginx\sbin.
                var exe = WebServerCommon.FindFirstExisting(Path.Combine(dir, "nginx.exe"), Path.Combine(dir, "bin", "nginx.exe"), Path.Combine(dir, "nginx", "sbin", "nginx.exe"));
                if (exe == null) continue;
                var conf = FindConfig(dir, "");
                if (conf != null && seen.Add(conf)) list.Add(new NginxInstance("", exe, dir, conf));
            }
        return list;
    }

    /// <summary>Thư mục gốc + các thư mục con có thể chứa nhiều phiên bản (C:\nginx\&lt;version&gt;).</summary>
    private static IEnumerable<string> Expand(string dir)
    {
        // Yields the root itself, then each direct subfolder holding nginx.exe or a conf folder,
        // which covers one folder per version.
        if (!Directory.Exists(dir)) yield break;
        yield return dir;
        foreach (var sub in Directory.GetDirectories(dir))
            if (File.Exists(Path.Combine(sub, "nginx.exe")) || Directory.Exists(Path.Combine(sub, "conf")))
                yield return sub;
    }

    private static string PrefixFrom(string imagePath, string exe)
    {
        // Takes the value after "-p", with or without quotes. For `nginx.exe -p "C:\nginx\" -c
        // conf\x.conf` it yields `C:\nginx\`, trimmed to `C:\nginx`. If the folder does not exist,
        // or there is no -p, the exe's folder is used instead.
        var m = Regex.Match(imagePath, @"-p\s+""?([^""]+?)""?(\s|$)", RegexOptions.IgnoreCase);
        if (m.Success && Directory.Exists(m.Groups[1].Value)) return m.Groups[1].Value.TrimEnd('\\');
        return Path.GetDirectoryName(exe) ?? "";
    }

    private static string? FindConfig(string prefix, string imagePath)
    {
        var m = Regex.Match(imagePath, @"-c\s+""?([^""]+?\.conf)""?", RegexOptions.IgnoreCase);
        // An explicit "-c something.conf" wins only if that file exists. Otherwise the standard
        // locations under the prefix are tried in order.
        if (m.Success && File.Exists(m.Groups[1].Value)) return m.Groups[1].Value;
        return WebServerCommon.FindFirstExisting(
            Path.Combine(prefix, "conf", "nginx.conf"),
            Path.Combine(prefix, "nginx.conf"),
            Path.Combine(prefix, "nginx", "conf", "nginx.conf"));
    }

    public bool Detect(out string version)
    {
        var insts = Instances();
        // The out value lists service names or prefix folder names joined by ", ", not version
        // numbers.
        version = insts.Count == 0 ? "" : string.Join(", ", insts.Select(i => string.IsNullOrWhiteSpace(i.ServiceName) ? Path.GetFileName(i.Prefix) : i.ServiceName));
        return insts.Count > 0;
    }

    public IEnumerable<string> KnownDomains()
    {
        foreach (var inst in Instances())
            foreach (var file in ConfigFiles(inst))
            {
                string text;
                try { text = File.ReadAllText(file); } catch { continue; }
                // Only unindented or indented lines that start with server_name and end with ';'
                // count. Names after a '#' on the same line are cut off by the character class.
                foreach (Match m in Regex.Matches(text, @"^[ \t]*server_name[ \t]+(?<v>[^;#\r\n]+);", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    foreach (var n in m.Groups["v"].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                    {
                        var v = n.Trim().ToLowerInvariant();
                        if (v is "_" or "localhost") continue;
                        // The catch-all "_", "localhost" and single-label names are skipped.
                        // Wildcards such as "*.example.com" still pass because they contain a dot.
                        if (v.Contains('.')) yield return v;
                    }
            }
    }

    /// <summary>nginx.conf và mọi file được include (đệ quy), có xử lý glob.</summary>
    private static IEnumerable<string> ConfigFiles(NginxInstance inst)
    {
        // A breadth-first walk over the main config and its includes. `seen` stops include loops
        // and repeated globs from yielding the same file twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(inst.ConfigFile);
        while (queue.Count > 0)
        {
            var file = queue.Dequeue();
            if (!File.Exists(file) || !seen.Add(file)) continue;
            // Each file is yielded before it is read, so a file that cannot be read is still
            // listed but adds no includes.
            yield return file;
            string text;
            try { text = File.ReadAllText(file); } catch { continue; }
            foreach (Match m in Regex.Matches(text, @"^[ \t]*include[ \t]+""?(?<p>[^"";#\r\n]+)""?[ \t]*;", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                var p = m.Groups["p"].Value.Trim().Replace('/', '\\');
                if (!Path.IsPathRooted(p)) p = Path.Combine(Path.GetDirectoryName(inst.ConfigFile) ?? inst.Prefix, p);
                var dir = Path.GetDirectoryName(p) ?? inst.Prefix;
                var pattern = Path.GetFileName(p);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // A wildcard is expanded only when the file-name part holds '*'. Any other
                    // path is queued as written if it exists.
                    var files = pattern.Contains('*') ? Directory.GetFiles(dir, pattern) : [p];
                    foreach (var f in files)
                        if (File.Exists(f)) queue.Enqueue(f);
                }
                catch { /* bỏ qua include lỗi */ }
            }
        }
    }

    public InstallResult Install(CertInstallRequest request)
    {
        var applied = new List<string>();
        var messages = new List<string>();
        var instances = Instances();
        if (instances.Count == 0)
            return new InstallResult(false, "Không thấy Nginx trên máy.", applied);

        // Only the first domain names the PEM files, but all request domains are used to match
        // server blocks.
        var domain = request.Domains.FirstOrDefault() ?? "";
        var (certFile, keyFile, caFile) = WebServerCommon.WritePem("nginx", domain, request.CrtPem, request.CaPem, request.KeyPem);

        foreach (var inst in instances)
        {
            var changedFiles = new List<(string File, string Backup)>();
            var totalBlocks = 0;
            try
            {
                foreach (var file in ConfigFiles(inst))
                {
                    string text;
                    try { text = File.ReadAllText(file); } catch { continue; }
                    // Files with no ssl_certificate at all are skipped cheaply before any block
                    // parsing.
                    if (text.IndexOf("ssl_certificate", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var updated = UpdateServerBlocks(text, request.Domains, certFile, keyFile, out var blocks);
                    if (blocks == 0) continue;
                    // Khối đã trỏ vào tệp của agent (cài lại / cấp lại): không sửa, nhưng vẫn kiểm và nạp lại.
                    if (updated == text) { totalBlocks += blocks; messages.Add($"{Path.GetFileName(file)}: {blocks} khối server đã dùng tệp chứng chỉ của agent"); continue; }

                    // The backup is made before the write so that the check failure and the catch
                    // below can copy it back.
                    var backup = WebServerCommon.Backup(file);
                    // The file is written as UTF-8 without a byte-order mark.
                    File.WriteAllText(file, updated, new UTF8Encoding(false));
                    changedFiles.Add((file, backup));
                    totalBlocks += blocks;
                    messages.Add($"{Path.GetFileName(file)}: cập nhật {blocks} khối server");
                }

                // An instance with no matching TLS block is reported and skipped. It is neither
                // tested nor reloaded, and it does not count as applied.
                if (totalBlocks == 0)
                {
                    messages.Add($"{inst.Prefix}: không thấy khối server nào khai chứng chỉ cho {domain}");
                    continue;
                }

                var check = WebServerCommon.Run(inst.Exe, $"-t -p \"{inst.Prefix}\" -c \"{inst.ConfigFile}\"", inst.Prefix, 120);
                // The check counts as passed if the exit code is 0 or the output contains "syntax
                // is ok". Otherwise every file changed for this instance is restored, and only the
                // first output line goes into the message.
                if (check.Code != 0 && !check.Output.Contains("syntax is ok", StringComparison.OrdinalIgnoreCase))
                {
                    // Khôi phục rồi mới báo — không bỏ nginx trong trạng thái không nạp được
                    foreach (var (file, backup) in changedFiles) File.Copy(backup, file, true);
                    messages.Add($"{inst.Prefix}: nginx -t báo lỗi nên đã khôi phục cấu hình cũ ({check.Output.Split('\n').FirstOrDefault()})");
                    continue;
                }

                // Nạp lại, không dừng dịch vụ (không rớt kết nối đang hoạt động)
                var rl = WebServerCommon.Run(inst.Exe, $"-s reload -p \"{inst.Prefix}\" -c \"{inst.ConfigFile}\"", inst.Prefix, 120);
                if (rl.Code == 0)
                    messages.Add("đã nạp lại cấu hình (nginx -s reload)");
                else if (!string.IsNullOrWhiteSpace(inst.ServiceName))
                {
                    var (daChay, tin) = WebServerCommon.RestartService(inst.ServiceName);
                    messages.Add(tin);
                    if (!daChay) continue;
                }
                else
                {
                    messages.Add("nginx -s reload lỗi: " + rl.Output + " — hãy nạp lại thủ công");
                    continue;
                }

                // Only instances that were reloaded or restarted are added to applied, and the
                // overall result is success when at least one was.
                applied.Add(inst.Prefix);
            }
            catch (Exception ex)
            {
                // Any exception restores this instance's changed files. Restore errors are ignored
                // so the remaining instances still run.
                foreach (var (file, backup) in changedFiles)
                    try { File.Copy(backup, file, true); } catch { /* bỏ qua */ }
                messages.Add($"{inst.Prefix}: lỗi {ex.Message} (đã khôi phục cấu hình)");
            }
        }

        return new InstallResult(applied.Count > 0, string.Join("; ", messages), applied);
    }

    /// <summary>Chỉ thay trong block <c>server { ... }</c> có chứng chỉ và có server_name khớp miền (hoặc không khai server_name). Dò theo số ngoặc, không dùng split.</summary>
    private static string UpdateServerBlocks(string text, List<string> domains, string certFile, string keyFile, out int blocks)
    {
        // Scans for the word "server" and copies the text between matches unchanged into sb, so
        // only the server blocks it accepts can differ.
        blocks = 0;
        var sb = new StringBuilder();
        var pos = 0;
        var replaced = 0;
        while (pos < text.Length)
        {
            var idx = text.IndexOf("server", pos, StringComparison.Ordinal);
            if (idx < 0) { sb.Append(text, pos, text.Length - pos); break; }
            // chỉ xét server độc lập, tránh server_name/server_tokens/proxy_server
            var before = idx == 0 ? ' ' : text[idx - 1];
            var after = idx + 6 < text.Length ? text[idx + 6] : ' ';
            var open = text.IndexOf('{', idx + 6);
            if (char.IsLetterOrDigit(before) || before == '_' ||
                after is not (' ' or '\t' or '\n' or '\r' or '{') ||
                open <= 0 || text[(idx + 6)..open].Trim().Length > 0)
            {
                // A rejected hit copies up to and including its six letters, then resumes after
                // them, so the scan always moves forward.
                sb.Append(text, pos, idx - pos + 6);
                pos = idx + 6;
                continue;
            }
            var close = MatchBrace(text, open);
            // An unclosed block ends the scan, and the rest of the text is kept as it is.
            if (close < 0) { sb.Append(text, pos, text.Length - pos); break; }

            sb.Append(text, pos, idx - pos);
            var block = text[idx..(close + 1)];
            if (block.IndexOf("ssl_certificate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // có chỉ thị ssl_certificate mới xử lý — tránh thêm mới vào server không liên quan
                var names = Regex.Matches(block, @"^[ \t]*server_name[ \t]+(?<v>[^;#\r\n]+);", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                    .SelectMany(m => m.Groups["v"].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                    .Select(n => n.Trim().ToLowerInvariant())
                    .Where(n => n is not ("_" or "localhost") && n.Contains('.'))
                    .ToList();
                // A block qualifies if it declares no usable names, or if any name matches any
                // requested domain by CertTools.DomainMatches. So a TLS block with only "_" or no
                // server_name is also rewritten.
                if (names.Count == 0 || names.Any(n => domains.Any(d => Certificates.CertTools.DomainMatches(d, n))))
                {
                    // The key line is replaced first. ReplaceDirective needs whitespace right
                    // after the name, so the ssl_certificate line itself is left to
                    // ReplaceCertificateOnly.
                    var cnt = WebServerCommon.ReplaceDirective(ref block, "ssl_certificate_key", keyFile, quoteValue: true);
                    // ssl_certificate_key nằm gọn trong dòng đó — thay certificate bằng cách tự khớp cụm cuối.
                    cnt += ReplaceCertificateOnly(ref block, certFile);
                    // Blocks count only when a line was actually replaced. Replacing with an
                    // identical value still counts, which is what makes the "already using agent
                    // files" case in Install possible.
                    if (cnt > 0) { blocks++; replaced += cnt; }
                }
            }
            sb.Append(block);
            pos = close + 1;
        }
        // Returning the same text when nothing changed lets the caller compare to decide whether a
        // write is needed.
        return replaced == 0 ? text : sb.ToString();
    }

    /// <summary>Thay chỉ thị <c>ssl_certificate</c> thuần túy, tránh đụng ssl_certificate_key.</summary>
    private static int ReplaceCertificateOnly(ref string block, string certFile)
    {
        // The lookahead `(?![_a-z])`, case-insensitive, keeps ssl_certificate_key and similar
        // longer names from matching. The value runs to the first ';' on the same line.
        var rx = new Regex(@"^(?<indent>[ \t]*)ssl_certificate(?![_a-z])[ \t]+(?<value>[^;\r\n]+);", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        int count = 0;
        // Indentation is kept. Backslashes become forward slashes and the path is quoted, so
        // C:\x\a.pem becomes "C:/x/a.pem".
        block = rx.Replace(block, m => { count++; return m.Groups["indent"].Value + "ssl_certificate \"" + certFile.Replace("\\", "/") + "\";"; });
        return count;
    }

    private static int MatchBrace(string text, int open)
    {
        var depth = 0;
        // Counts every '{' and '}' from the opening brace onward, with no notion of quotes or
        // comments. In "a{b{}c}" starting at index 1, depth goes 1, 2, 1, 0 and returns 6.
        for (var i = open; i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }
}
