/*
 * Points a mail server's TLS settings at a certificate in the LocalMachine\My store, identified by
 * its thumbprint. AppDir finds the install folder from the registry or fixed fallback paths, and
 * Detect, KnownDomains and Install each look it up again on every call. Install backs up and
 * rewrites the [SSL] section of MDaemon.ini, then changes only the hash keys that already exist in
 * the web ini files, and then restarts the Windows service. IniWriter does the line-level edits
 * and writes UTF-8 without a BOM only when something changed.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Apps;

/// <summary>
/// MDaemon (Alt-N Technologies). Cấu hình TLS chứng chỉ ở mức máy chủ trong MDaemon.ini
/// ([SSL] CertStoreLocation / CertStoreName / CertificateHash).
///
/// An toàn: chỉ chỉnh sửa giá trị khóa ghi chứng chỉ; mỗi file được sao lưu trước khi ghi.
/// </summary>
public sealed class MDaemonInstaller : IAppCertInstaller
{
    /// <summary>
    /// Settings object whose MDaemon flag is the only member read here, by Enabled.
    /// </summary>
    private readonly OtherAppsSettings _cfg;
    public const string ServiceName = "MDaemon";

    public MDaemonInstaller(OtherAppsSettings cfg) { _cfg = cfg; }

    public string Name => "MDaemon Email Server";
    public bool Enabled => _cfg.MDaemon;

    /// <summary>
    /// Returns a folder only when it holds MDaemon.ini. It is recomputed on every access with no
    /// caching, so one Install run can query the registry twice, through Detect and Install.
    /// </summary>
    public static string? AppDir
    {
        get
        {
            // Tries the 64-bit view first. Any registry exception skips the rest of that view and
            // moves on to the 32-bit view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    foreach (var key in new[]
                    {
                        @"SOFTWARE\Alt-N Technologies\MDaemon",
                        @"SOFTWARE\MDaemon Technologies\MDaemon",
                        @"SOFTWARE\Alt-N Technologies\MDaemon\Directories"
                    })
                    {
                        using var sub = root.OpenSubKey(key);
                        if (sub == null) continue;
                        foreach (var valueName in new[] { "AppDir", "App", "Path", "InstallDir", "ProgramDir" })
                        {
                            // Skips values that are missing, not strings (for example DWORDs) or
                            // blank.
                            if (sub.GetValue(valueName) is not string p || string.IsNullOrWhiteSpace(p)) continue;
                            // For example, a value "C:\Srv\" becomes "C:\Srv". If that folder has
                            // no ini file, "C:\Srv\App" is tried next.
                            var cleanPath = p.TrimEnd('\\');
                            // Kiểm tra tuyến đường này có tồn tại MDaemon.ini không
                            if (File.Exists(Path.Combine(cleanPath, "MDaemon.ini"))) return cleanPath;

                            // Tự động nhận diện thư mục gốc MDaemon và ánh xạ vào thư mục con /App
                            var appSub = Path.Combine(cleanPath, "App");
                            if (File.Exists(Path.Combine(appSub, "MDaemon.ini"))) return appSub;
                        }
                    }
                }
                catch { }
            }

            // Cố định các phương án cài đặt phổ biến nhất của MDaemon
            var popularPaths = new[] { @"C:\MDaemon\App", @"C:\Program Files\MDaemon\App", @"C:\Program Files (x86)\MDaemon\App" };
            // Used only when no registry value led to a folder containing the ini file.
            foreach (var p in popularPaths)
            {
                if (File.Exists(Path.Combine(p, "MDaemon.ini"))) return p;
            }
            return null;
        }
    }

    public bool Detect(out string? version)
    {
        // Starts as an empty string rather than null, so the blank check below also covers the
        // case where the exe is missing.
        version = "";
        var dir = AppDir;
        if (dir == null) return false;
        try
        {
            var exe = Path.Combine(dir, "MDaemon.exe");
            if (File.Exists(exe))
            {
                var fv = FileVersionInfo.GetVersionInfo(exe);
                version = fv.FileVersion ?? "";
            }
        }
        catch { }
        // MDaemon không lưu phiên bản ổn định trong registry ⇒ dùng đường dẫn
        // làm nhãn hiển thị khi không đọc được phiên bản
        if (string.IsNullOrWhiteSpace(version)) version = dir;
        // At this point version is never blank: it is the exe's FileVersion or, failing that, the
        // folder path.
        return true;
    }

    public IEnumerable<string> KnownDomains()
    {
        var dir = AppDir;
        if (dir == null) yield break;
        // Both files are scanned and nothing is deduplicated, so a domain listed in both is
        // yielded twice. A file that can't be read is skipped silently.
        foreach (var domainsFile in new[] { Path.Combine(dir, "domains.ini"), Path.Combine(dir, "MDaemon.ini") })
        {
            if (!File.Exists(domainsFile)) continue;
            string[] lines;
            try { lines = File.ReadAllLines(domainsFile); } catch { continue; }
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // For example, "[Mail.Test]" yields "mail.test". Headers such as "[SSL]" are
                // dropped because they contain no dot.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Trim('[', ']').Trim().ToLowerInvariant();
                    if (name.Contains('.') && !name.Contains(' ')) yield return name;
                }
                else if (line.StartsWith("Domain=", StringComparison.OrdinalIgnoreCase)
                         || line.StartsWith("DomainName=", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes everything after the first '='. For example, "DomainName= Corp.Lan "
                    // yields "corp.lan".
                    var name = line[(line.IndexOf('=') + 1)..].Trim().ToLowerInvariant();
                    if (name.Contains('.')) yield return name;
                }
            }
        }
    }

    public InstallResult Install(CertInstallRequest request)
    {
        var dir = AppDir;
        var touched = new List<string>();
        var msgs = new List<string>();
        // Fails before any file is touched, so the list returned is empty.
        if (dir == null) return new InstallResult(false, "Không tìm thấy thư mục cài MDaemon.", touched);

        // The hash is written as space-separated uppercase byte pairs; see Spaced.
        var spaced = Spaced(request.Thumbprint);

        // [SSL] trong MDaemon.ini cấu hình chứng chỉ cho toàn máy chủ
        var iniFile = Path.Combine(dir, "MDaemon.ini");
        try
        {
            // Backup runs before the write. A failed backup is only logged and does not stop the
            // write.
            Backup(iniFile);
            var sslScanChanged = IniWriter.SetValues(iniFile, "SSL", new Dictionary<string, string>
            {
                ["CertStoreLocation"] = "LocalMachine",
                ["CertStoreName"] = "My",
                ["CertificateHash"] = spaced
            });
            // When SetValues finds every value already equal, nothing is written, but the file is
            // still listed as touched.
            msgs.Add(sslScanChanged ? "đã cập nhật MDaemon.ini [SSL]" : "MDaemon.ini đã đúng chứng chỉ");
            touched.Add("MDaemon.ini");
        }
        catch (Exception ex) { return new InstallResult(false, $"Không ghi được MDaemon.ini: {ex.Message}", touched); }

        // WorldClient / WebAdmin HTTPS — lỗi ở từng file không dừng cài đặt
        var daXuLy = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Windows: webadmin.ini và WebAdmin.ini là một tệp
        // The HashSet compares paths case-insensitively, so the two casings of the webadmin name
        // are processed at most once when they resolve to the same path.
        foreach (var webFile in new[] { "WorldClient.ini", "webadmin.ini", "WebAdmin.ini" })
        {
            var path = Path.Combine(dir, webFile);
            if (!File.Exists(path) || !daXuLy.Add(path)) continue;

            try
            {
                Backup(path);
                // Only existing keys are rewritten and no keys are added. A file with no matching
                // key is backed up but left unchanged.
                var changed = IniWriter.UpdateExistingHashKeys(path, spaced);
                if (changed > 0)
                {
                    msgs.Add($"đã cập nhật {changed} khóa chứng chỉ trong {webFile}");
                    touched.Add(webFile);
                }
            }
            catch (Exception ex) { msgs.Add($"{webFile}: {ex.Message}"); }
        }

        // A failed restart does not undo the file edits. It only adds a note that a manual restart
        // is needed.
        if (!RestartService(msgs)) msgs.Add("cần khởi động lại dịch vụ MDaemon để áp dụng");
        // Execution reaches this line only after MDaemon.ini was handled, so touched is never
        // empty here and the result reports success.
        return new InstallResult(touched.Count > 0, string.Join("; ", msgs), touched);
    }

    /// <summary>
    /// Keeps hex digits only, uppercases them and groups them in pairs. For example, "ab:cd:ef"
    /// becomes "AB CD EF", and an odd-length "ABC" becomes "AB C".
    /// </summary>
    private static string Spaced(string thumbprint)
    {
        var clean = new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        var sb = new StringBuilder();
        for (int i = 0; i < clean.Length; i += 2)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(clean, i, Math.Min(2, clean.Length - i));
        }
        return sb.ToString();
    }

    private static void Backup(string file)
    {
        try
        {
            AppPaths.EnsureDirectories();
            // Adds a timestamp down to the second, for example "WorldClient-20240101120000.ini". A
            // second backup of the same file within the same second overwrites the first.
            var name = Path.GetFileNameWithoutExtension(file) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(file);
            File.Copy(file, Path.Combine(AppPaths.BackupDir, name), true);
        }
        catch (Exception ex) { AppLog.Warn($"Không sao lưu được {file}: {ex.Message}", "mdaemon"); }
    }

    private static bool RestartService(List<string> msgs)
    {
        try
        {
            // The service is stopped only when it is Running, and Start is always attempted. A
            // WaitForStatus timeout throws and is reported through the catch.
            using var sc = new System.ServiceProcess.ServiceController(ServiceName);
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                sc.Stop();
                // Allows up to two minutes to stop and three to start.
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
            }
            sc.Start();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
            msgs.Add("đã khởi động lại dịch vụ MDaemon");
            return true;
        }
        catch (Exception ex)
        {
            msgs.Add($"khởi động lại MDaemon thất bại: {ex.Message}");
            return false;
        }
    }
}

/// <summary>INI writer ghi UTF-8 không BOM và giữ nguyên các dòng khác.</summary>
public static class IniWriter
{
    /// <summary>Ghi cặp key/value vào section, tạo mới section/khóa nếu chưa có.</summary>
    public static bool SetValues(string file, string section, Dictionary<string, string> values)
    {
        // A missing file starts as an empty list, so the section and keys are created and a new
        // file is written.
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        bool ch = false;

        // The section header match ignores case and surrounding whitespace.
        int sectionStart = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (sectionStart < 0)
        {
            lines.Add("");
            lines.Add("[" + section + "]");
            sectionStart = lines.Count - 1;
            ch = true;
        }
        // The section ends at the next line whose trimmed start is '[', or at the end of the file.
        int sectionEnd = lines.FindIndex(sectionStart + 1, l => l.TrimStart().StartsWith("["));
        if (sectionEnd < 0) sectionEnd = lines.Count;

        foreach (var kv in values)
        {
            int idx = -1;
            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                if (lines[i].TrimStart().StartsWith(kv.Key + "=", StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            var newLine = kv.Key + "=" + kv.Value;
            if (idx >= 0)
            {
                // Comparison ignores case, so a hash that differs only in letter case is not
                // rewritten.
                if (!lines[idx].Trim().Equals(newLine, StringComparison.OrdinalIgnoreCase)) { lines[idx] = newLine; ch = true; }
            }
            else
            {
                // New keys go just before the next section's header. Incrementing sectionEnd keeps
                // later inserts in their original order and inside the same section.
                lines.Insert(sectionEnd, newLine);
                sectionEnd++;
                ch = true;
            }
        }

        // The file is rewritten only on change, which leaves its timestamp and encoding alone when
        // the values already match.
        if (ch) File.WriteAllLines(file, lines, new UTF8Encoding(false));
        return ch;
    }

    /// <summary>Cập nhật mọi khóa hash chứng chỉ đã có sẵn trong file (an toàn cho
    /// webadmin/WorldClient). Trả về số khóa thay đổi.</summary>
    public static int UpdateExistingHashKeys(string file, string thumbprintSpaced)
    {
        var lines = File.ReadAllLines(file);
        int changed = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // Leading indentation is removed from any line that gets rewritten.
            var l = lines[i].TrimStart();
            var eq = l.IndexOf('=');
            // Skips lines with no '=' and lines that start with '='.
            if (eq <= 0) continue;
            var key = l[..eq].Trim();
            // The key must contain "Cert" together with "Hash" or "Thumb". For example,
            // "SSLCertHash = 00" becomes "SSLCertHash=AB CD".
            if (!key.Contains("Cert", StringComparison.OrdinalIgnoreCase)) continue;
            if (!key.Contains("Hash", StringComparison.OrdinalIgnoreCase)
                && !key.Contains("Thumb", StringComparison.OrdinalIgnoreCase)) continue;
            var newLine = key + "=" + thumbprintSpaced;
            if (!lines[i].Trim().Equals(newLine, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = newLine;
                changed++;
            }
        }
        // Returns the count even when nothing was written, and that count lets Install decide
        // whether to list the file as touched.
        if (changed > 0) File.WriteAllLines(file, lines, new UTF8Encoding(false));
        return changed;
    }
}
