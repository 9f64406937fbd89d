using System.Diagnostics;
using System.Text;

namespace CyreLor.Core;

public sealed record PsResult(bool Success, int ExitCode, string Output, string Error)
{
    /// <summary>
    /// Combined text for messages; either stream may be empty.
    /// </summary>
    public string All => (Output + "\n" + Error).Trim();
}

/// <summary>
/// Chạy script bằng Windows PowerShell v1.0. An toàn dữ liệu:
/// - KHÔNG BAO GIỜ nhúng mật khẩu/token vào dòng lệnh hoặc nội dung script (ai cũng đọc được
///   bằng Process Explorer/WMI). Dữ liệu nhạy cảm được tham chiếu qua biến môi trường process
///   (vd. $env:CF_API_TOKEN) hoặc ghi tạm vào file riêng tư rồi xoá.
/// - Ở đây chỉ trả nguyên stdout/stderr.
/// </summary>
public static class PowerShellRunner
{
    public static string WindowsPowerShellPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "WindowsPowerShell", "v1.0", "powershell.exe");

    public static PsResult RunScript(string script, int timeoutSeconds = 300)
    {
        // A unique name per call keeps concurrent runs from overwriting each other's script.
        string file = Path.Combine(Path.GetTempPath(), "seldadex-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            // The UTF-8 BOM makes Windows PowerShell read the file as UTF-8. Without it, non-ASCII
            // text in the script is read in the system code page.
            File.WriteAllText(file, script, new UTF8Encoding(true));
            var psi = new ProcessStartInfo
            {
                FileName = WindowsPowerShellPath,
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi);
            if (p is null) return new PsResult(false, -1, "", "Không khởi chạy được powershell.exe");

            var so = new StringBuilder();
            var se = new StringBuilder();
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (so) so.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) se.AppendLine(e.Data); };
            // Both streams are read asynchronously so a full pipe buffer cannot block the child
            // while this thread waits.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // Negative exit codes mark runner failures: -1 start, -2 timeout, -3 exception.
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                lock (so) return new PsResult(false, -2, so.ToString(), "Quá thời gian chờ PowerShell (" + timeoutSeconds + "s)");
            }
            // After the timed wait succeeds, the parameterless WaitForExit also waits for the
            // async readers to reach end of stream.
            p.WaitForExit(); // flush async output
            return new PsResult(p.ExitCode == 0, p.ExitCode, so.ToString().Trim(), se.ToString().Trim());
        }
        catch (Exception ex)
        {
            return new PsResult(false, -3, "", ex.Message);
        }
        finally
        {
            // Runs on every path, including timeout and exceptions.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }

    /// <summary>
    /// Quote một chuỗi PowerShell (dùng khi BẮT BUỘC phải nhúng giá trị vào script — tránh nhúng secret).
    /// Nhân đôi dấu nháy đơn (kể cả ‘ ’ ‚ ‛ mà PowerShell cũng coi là nháy đơn). Tránh dùng cho mật khẩu/token.
    /// </summary>
    public static string Quote(string? s) => "'" + System.Text.RegularExpressions.Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}
