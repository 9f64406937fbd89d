/*
 * Shared helpers used by the web-server installers to locate installs, store certificate files,
 * back up configs, run tools and restart services. FindServices and FirstPath turn registry
 * service entries into exe paths. WritePem and Backup produce the files an installer edits or
 * restores. Run and RestartService wrap process and service control, reporting failure as return
 * values instead of exceptions. ReplaceDirective rewrites one-line configuration directives in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using CyreLor.Core.Certificates;

namespace CyreLor.Core.Apps;

/// <summary>Tiện ích dùng chung cho các ứng dụng web server: tìm cấu hình, ghi PEM, khởi động lại dịch vụ.</summary>
public static class WebServerCommon
{
    /// <summary>Dò tất cả dịch vụ Windows có ImagePath khớp một trong các tên exe. Trả về (serviceName, imagePath, exePath).</summary>
    public static List<(string ServiceName, string ImagePath, string Exe)> FindServices(params string[] exeNames)
    {
        // Reads the 64-bit registry view so 64-bit service entries are seen even from a 32-bit
        // process. Any failure is logged and whatever was collected so far is returned.
        var result = new List<(string, string, string)>();
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var services = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (services == null) return result;
            foreach (var name in services.GetSubKeyNames())
            {
                string imagePath;
                try { using var k = services.OpenSubKey(name); imagePath = (k?.GetValue("ImagePath") as string) ?? ""; }
                catch { continue; }
                if (string.IsNullOrWhiteSpace(imagePath)) continue;
                foreach (var exe in exeNames)
                {
                    // A service matches when its ImagePath contains any of the names as a
                    // substring. The break adds each service at most once, even if several names
                    // match.
                    if (imagePath.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var path = FirstPath(imagePath);
                    result.Add((name, imagePath, path));
                    break;
                }
            }
        }
        catch (Exception ex) { AppLog.Debug("Không duyệt được danh sách dịch vụ: " + ex.Message, "web"); }
        return result;
    }

    public static string FirstPath(string imagePath)
    {
        imagePath = imagePath.Trim();
        // A quoted ImagePath returns the text inside the first quote pair: `"C:\nginx\nginx.exe"
        // -p C:\nginx` gives C:\nginx\nginx.exe.
        if (imagePath.StartsWith("\""))
        {
            var end = imagePath.IndexOf('"', 1);
            if (end > 1) return imagePath.Substring(1, end - 1);
        }
        // An unquoted path is cut just after the first ".exe", so spaces in folder names survive.
        // Without ".exe", the first space-separated token is returned.
        var exeAt = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeAt > 0) return imagePath.Substring(0, exeAt + 4);
        return imagePath.Split(' ')[0];
    }

    /// <summary>
    /// Returns the first existing path in argument order, so callers list the preferred locations
    /// first. Null or blank entries are skipped.
    /// </summary>
    public static string? FindFirstExisting(params string[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));

    public static string? FindFirstExistingDir(params string[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p));

    /// <summary>Ghi chứng chỉ PEM chuỗi đầy đủ, private key và chứng chỉ gốc ra thư mục certs.</summary>
    public static (string ChainFile, string KeyFile, string CaFile) WritePem(string appName, string domain, string crtPem, string caPem, string keyPem)
    {
        // Files go under CertDir\<appName>, named after the domain, and are overwritten on every
        // call. The fullchain file holds the leaf certificate followed by the CA text.
        var dir = Path.Combine(AppPaths.CertDir, CsrFactory.SafeName(appName));
        Directory.CreateDirectory(dir);
        var safe = CsrFactory.SafeName(domain);
        var utf8 = new UTF8Encoding(false);
        var chainFile = Path.Combine(dir, safe + "-fullchain.pem");
        var keyFile = Path.Combine(dir, safe + "-privkey.pem");
        var caFile = Path.Combine(dir, safe + "-chain.pem");
        File.WriteAllText(chainFile, crtPem.TrimEnd() + "\n" + caPem.Trim() + "\n", utf8);
        File.WriteAllText(keyFile, keyPem.Trim() + "\n", utf8);
        File.WriteAllText(caFile, caPem.Trim() + "\n", utf8);
        return (chainFile, keyFile, caFile);
    }

    public static string Backup(string file)
    {
        AppPaths.EnsureDirectories();
        // Backups are named with local time to the second. A second backup of a same-named file in
        // the same second overwrites the first.
        var dest = Path.Combine(AppPaths.BackupDir, Path.GetFileNameWithoutExtension(file) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(file));
        File.Copy(file, dest, true);
        return dest;
    }

    public static (int Code, string Output) Run(string exe, string args, string? workDir = null, int timeoutSec = 120)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.WorkingDirectory = workDir ?? Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory;
            using var p = Process.Start(psi);
            if (p == null) return (-1, "không chạy được " + exe);
            // Both streams are read asynchronously before waiting, so a full output pipe cannot
            // block the child while this thread waits for it to exit.
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            // On timeout the process tree is killed and -2 is returned. -1 means the process did
            // not start and -3 means an exception was thrown. Otherwise the real exit code is
            // returned with stdout and stderr joined.
            if (!p.WaitForExit(timeoutSec * 1000))
            {
                try { p.Kill(true); } catch { /* bỏ qua */ }
                return (-2, "quá thời gian chờ");
            }
            return (p.ExitCode, (o.Result + "\n" + e.Result).Trim());
        }
        catch (Exception ex) { return (-3, ex.Message); }
    }

    public static (bool Ok, string Message) RestartService(string serviceName, int waitSec = 90)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // Stop is called only for a running service; any other state goes straight to Start. A
            // WaitForStatus timeout throws and is returned as (false, message).
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(waitSec));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(waitSec));
            return (true, "đã khởi động lại dịch vụ " + serviceName);
        }
        catch (Exception ex) { return (false, "khởi động lại " + serviceName + " thất bại: " + ex.Message); }
    }

    /// <summary>Thay giá trị của một chỉ thị trong nội dung cấu hình; trả về số lần thay.</summary>
    public static int ReplaceDirective(ref string content, string directive, string newValue, bool quoteValue = true, bool addIfMissing = false)
    {
        // Matches the directive at the start of a line, followed by whitespace, a value up to ';'
        // or line end, and an optional ';'. Whether the ';' was present is kept, and trailing
        // spaces are dropped.
        var rx = new Regex(@"^(?<indent>[ \t]*)(?<name>" + Regex.Escape(directive) + @")[ \t]+(?<value>[^\r\n;]+)(?<end>;?)[ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        int count = 0;
        // `  SSLCertificateFile C:\c\a.pem` with newValue C:\n\b.pem becomes `  SSLCertificateFile
        // "C:/n/b.pem"`.
        var v = quoteValue ? "\"" + newValue.Replace("\\", "/") + "\"" : newValue.Replace("\\", "/");
        content = rx.Replace(content, m =>
        {
            count++;
            return m.Groups["indent"].Value + m.Groups["name"].Value + " " + v + m.Groups["end"].Value;
        });
        // If nothing matched and addIfMissing is set, one line is added. It is indented like the
        // first indented line, uses the content's newline style, and goes before the last line
        // starting with "</", or at the end when there is none.
        if (count == 0 && addIfMissing)
        {
            // Thêm chỉ thị ngay trước dòng đóng khối (</VirtualHost>), thụt lề như dòng thứ hai của khối.
            var nl = content.Contains("\r\n") ? "\r\n" : "\n";
            var indent = Regex.Match(content, @"\n(?<i>[ \t]+)\S").Groups["i"].Value;
            var close = Regex.Match(content, @"^[ \t]*</", RegexOptions.Multiline | RegexOptions.RightToLeft);
            var line = indent + directive + " " + v + nl;
            content = close.Success ? content.Insert(close.Index, line) : content.TrimEnd() + nl + line;
            count = 1;
        }
        return count;
    }
}
