using System.Security.AccessControl;
using System.Security.Principal;

namespace CyreLor.Core;

public static class AppPaths
{
    public const string ProductName = "SeldaDex Agent";
    public const string ServiceName = "CyreLor";
    public const string PipeName = "CyreLor.Ipc";

    /// <summary>Thư mục gốc. Ghi đè bằng biến môi trường SELDADEX_AGENT_DIR (chủ yếu để kiểm thử).</summary>
    public static string RootDir { get; } = Environment.GetEnvironmentVariable("SELDADEX_AGENT_DIR") is { Length: > 0 } env
        ? env
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);

    /// <summary>
    /// Every path below derives from RootDir. RootDir is read once, so setting the variable later
    /// moves nothing.
    /// </summary>
    public static string ConfigFile => Path.Combine(RootDir, "config.json");
    public static string StateFile => Path.Combine(RootDir, "state.json");
    public static string LogDir => Path.Combine(RootDir, "logs");
    public static string KeyDir => Path.Combine(RootDir, "keys");
    public static string CertDir => Path.Combine(RootDir, "certs");

    /// <summary>Nơi lưu bản sao PFX rollback.</summary>
    public static string BackupDir => Path.Combine(RootDir, "backup");

    public static void EnsureDirectories()
    {
        try
        {
            foreach (var d in new[] { RootDir, LogDir, KeyDir, CertDir, BackupDir })
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
        }
        catch (UnauthorizedAccessException uae)
        {
            // This rethrows with the path and advice for the user, and keeps the original
            // exception as the inner one.
            throw new UnauthorizedAccessException(
                "Không ghi được vào " + RootDir + ". Hãy chạy SeldaDex Agent bằng quyền quản trị " +
                "(thư mục này chứa khóa riêng nên chỉ SYSTEM và Administrators được vào).", uae);
        }

        // Only the root and keys get their own ACL. The other folders take the root's inheritable
        // rules.
        TrySecure(RootDir);
        TrySecure(KeyDir);
    }

    /// <summary>Có đang chạy với quyền quản trị (Administrators / elevated)?</summary>
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                // This checks the current token's role, and any failure counts as not elevated.
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Ghi DACL khi (và chỉ khi) đang chạy elevated. Không elevate (PowerShell/dotnet trực tiếp)
    /// thì bỏ qua, giữ nguyên ACL kế thừa — không làm hỏng cây thư mục bằng SetAccessControl thừa.
    /// </summary>
    private static void TrySecure(string dir)
    {
        if (!IsElevated) return;
        try
        {
            var di = new DirectoryInfo(dir);
            var ds = di.GetAccessControl();
            // This stops inheritance and drops inherited rules. Access then comes only from the
            // rules added below plus any explicit ones already present.
            ds.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                var s = new SecurityIdentifier(sid, null);
                ds.AddAccessRule(new FileSystemAccessRule(s, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            // The rules take effect only here. If this call fails, the old ACL stays.
            di.SetAccessControl(ds);
        }
        catch { /* ACL best-effort: không chặn agent chạy */ }
    }
}
