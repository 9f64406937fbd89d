/*
 * Applies a certificate from a CertInstallRequest to non-IIS targets: Remote Desktop, each SQL
 * Server instance, FileZilla Server, and a custom hook that exports files and runs a command. Each
 * installer reads its Enabled flag from the shared OtherAppsSettings. Detect probes the registry
 * or the file system. KnownDomains offers the machine FQDN from RemoteDesktopInstaller.SafeFqdn,
 * except the custom hook, which offers none. Install returns an InstallResult with a success flag,
 * messages joined by "; ", and the list of targets it applied to. RDP and SQL grant private-key
 * read access through PowerShell scripts run by PowerShellRunner, while FileZilla gets PEM files
 * written to disk, an edited XML configuration and a service restart.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Microsoft.Win32;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Servers;

namespace CyreLor.Core.Apps;

/// <summary>
/// Triển khai chứng chỉ cho ứng dụng không phải IIS: Remote Desktop (RDP), Microsoft SQL Server,
/// FileZilla Server (FTPS) và lối thoát "xuất tệp + lệnh tùy biến" cho mọi ứng dụng khác.
/// </summary>
public sealed class RemoteDesktopInstaller : IAppCertInstaller
{
    private readonly OtherAppsSettings _cfg;
    public RemoteDesktopInstaller(OtherAppsSettings cfg) { _cfg = cfg; }
    public string Name => "Remote Desktop (RDP)";
    public bool Enabled => _cfg.RemoteDesktop;

    public bool Detect(out string version)
    {
        version = "";
        try
        {
            // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
            // real Terminal Server key rather than a redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            if (k == null) return false;
            // A missing or non-DWORD fDenyTSConnections falls back to 1, so it is reported as off.
            // Detect returns true whenever the key exists, whether RDP is on or off.
            var deny = (k.GetValue("fDenyTSConnections") as int?) ?? 1;
            version = deny == 0 ? "đang bật" : "đang tắt";
            return true;
        }
        catch { return false; }
    }

    public IEnumerable<string> KnownDomains()
    {
        var fqdn = SafeFqdn();
        if (!string.IsNullOrWhiteSpace(fqdn)) yield return fqdn;
    }

    /// <summary>
    /// Lowercases the machine name and adds the lowercased domain when one is set. For example,
    /// WEB01 in Example.Local gives web01.example.local, and with no domain it gives just web01.
    /// Any exception falls back to the bare lowercased machine name.
    /// </summary>
    internal static string SafeFqdn()
    {
        try
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            var host = Environment.MachineName.ToLowerInvariant();
            return string.IsNullOrWhiteSpace(props.DomainName) ? host : $"{host}.{props.DomainName.ToLowerInvariant()}";
        }
        catch { return Environment.MachineName.ToLowerInvariant(); }
    }

    /// <summary>
    /// The script grants NETWORK SERVICE read access to the key file, trying the RSA MachineKeys
    /// folder and then the CNG Keys folder and stopping at the first one found; a failure there is
    /// only logged. In the RDS branch, each of the four roles is tried separately, so one failing
    /// role does not block the others. The WMI branch re-reads the hash and throws if it did not
    /// change. Doubled braces and doubled quotes in the C# string become single braces and quotes
    /// in PowerShell.
    /// </summary>
    public InstallResult Install(CertInstallRequest request)
    {
        // Gán qua Set-RDCertificate nếu tính năng RDS có mặt; nếu không thì ghi
        // WMI Win32_TSGeneralSetting dành cho máy chỉ có mỗi RDP-tcp.
        var ps = $@"$ErrorActionPreference = 'Stop'
$t = {PowerShellRunner.Quote(request.Thumbprint)}
$pfx = {PowerShellRunner.Quote(request.PfxPath)}
$pw = ConvertTo-SecureString -String {PowerShellRunner.Quote(request.PfxPassword)} -AsPlainText -Force
$log = @()

# cấp quyền đọc khóa riêng cho NETWORK SERVICE (TermService chạy bằng tài khoản này)
try {{
  $c = Get-ChildItem Cert:\LocalMachine\My\$t
  $rsa = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($c)
  $name = $rsa.Key.UniqueName
  foreach ($base in @(""$env:ProgramData\Microsoft\Crypto\RSA\MachineKeys"", ""$env:ProgramData\Microsoft\Crypto\Keys"")) {{
    $path = Join-Path $base $name
    if (Test-Path $path) {{
      $acl = Get-Acl $path
      $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule('NETWORK SERVICE','Read','Allow')))
      Set-Acl -Path $path -AclObject $acl
      $log += 'da cap quyen doc khoa rieng cho NETWORK SERVICE'
      break
    }}
  }}
}} catch {{ $log += 'khong cap duoc quyen khoa rieng: ' + $_.Exception.Message }}

$rds = $false
try {{
  Import-Module RemoteDesktop -ErrorAction Stop
  $dep = Get-RDServer -ErrorAction Stop
  if ($dep) {{ $rds = $true }}
}} catch {{ $rds = $false }}

if ($rds) {{
  foreach ($role in @('RDGateway','RDWebAccess','RDRedirector','RDPublishing')) {{
    try {{
      Set-RDCertificate -Role $role -ImportPath $pfx -Password $pw -Force -ErrorAction Stop
      $log += ""da gan chung chi cho $role""
    }} catch {{ $log += ""$role : "" + $_.Exception.Message }}
  }}
}} else {{
  $p = Get-WmiObject -Class Win32_TSGeneralSetting -Namespace root\cimv2\TerminalServices -Filter ""TerminalName='RDP-tcp'""
  $p.SSLCertificateSHA1Hash = $t
  $p.Put() | Out-Null
  $now = (Get-WmiObject -Class Win32_TSGeneralSetting -Namespace root\cimv2\TerminalServices -Filter ""TerminalName='RDP-tcp'"").SSLCertificateSHA1Hash
  if ($now -eq $t) {{ $log += 'da gan chung chi cho RDP-tcp' }} else {{ throw 'RDP-tcp van giu van tay cu' }}
}}
'OK ' + ($log -join '; ')";

        var r = PowerShellRunner.RunScript(ps, timeoutSeconds: 300);
        // Both conditions are needed: with ErrorActionPreference set to Stop, a throw in the WMI
        // branch ends the script before the final 'OK ' line is printed.
        var ok = r.Success && r.Output.Contains("OK", StringComparison.OrdinalIgnoreCase);
        // The applied list holds the single entry "RDP" on success and is empty otherwise.
        return new InstallResult(ok, ok ? r.Output.Trim() : "Không gán được cho RDP: " + r.All,
            ok ? new() { "RDP" } : new());
    }
}

public sealed class SqlServerInstaller : IAppCertInstaller
{
    private readonly OtherAppsSettings _cfg;
    public SqlServerInstaller(OtherAppsSettings cfg) { _cfg = cfg; }
    public string Name => "Microsoft SQL Server";
    public bool Enabled => _cfg.SqlServer;

    /// <summary>Liệt kê các phiên bản SQL Server đang cài: tên phiên bản, khóa registry và tên dịch vụ.</summary>
    private static List<(string Instance, string RegPath, string ServiceName)> Instances()
    {
        // Each value name under Instance Names\SQL is an instance name, and its data is the folder
        // used to build the SuperSocketNetLib path. For example, SQLEXPRESS with data
        // MSSQL15.SQLEXPRESS yields ...\MSSQL15.SQLEXPRESS\MSSQLServer\SuperSocketNetLib and the
        // service MSSQL$SQLEXPRESS, while the default MSSQLSERVER maps to a service of the same
        // name. Values with empty data are skipped, and an exception returns whatever was
        // collected so far.
        var list = new List<(string, string, string)>();
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var names = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (names == null) return list;
            foreach (var instName in names.GetValueNames())
            {
                var val = names.GetValue(instName) as string;
                if (string.IsNullOrWhiteSpace(val)) continue;
                var regPath = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{val}\MSSQLServer\SuperSocketNetLib";
                var svc = instName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? "MSSQLSERVER" : "MSSQL$" + instName;
                list.Add((instName, regPath, svc));
            }
        }
        catch { }
        return list;
    }

    public bool Detect(out string version)
    {
        var items = Instances();
        // The version text is the comma-separated list of instance names, for example
        // "MSSQLSERVER, SQLEXPRESS".
        version = items.Count > 0 ? string.Join(", ", items.Select(i => i.Instance)) : "";
        return items.Count > 0;
    }

    public IEnumerable<string> KnownDomains()
    {
        var fqdn = RemoteDesktopInstaller.SafeFqdn();
        if (!string.IsNullOrWhiteSpace(fqdn)) yield return fqdn;
    }

    /// <summary>
    /// Each instance is handled inside its own try, so an error on one instance is recorded and the
    /// loop moves on. The result succeeds when at least one instance got the thumbprint. No service
    /// is restarted here; the message asks for a restart instead.
    /// </summary>
    public InstallResult Install(CertInstallRequest request)
    {
        var applied = new List<string>();
        var msgs = new List<string>();
        foreach (var inst in Instances())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = baseKey.OpenSubKey(inst.RegPath, writable: true);
                if (k == null) { msgs.Add($"{inst.Instance}: không mở được registry"); continue; }
                // SQL Server so vân tay theo dạng viết liền, in hoa, không có dấu cách.
                var thumb = new string(request.Thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
                // The grant runs before the registry write and reports problems only through msgs,
                // so the thumbprint is written even when the grant fails.
                GrantPrivateKeyToSqlService(request.Thumbprint, inst.ServiceName, msgs);
                k.SetValue("Certificate", thumb, RegistryValueKind.String);
                msgs.Add($"{inst.Instance}: đã đặt vân tay chứng chỉ (cần khởi động lại dịch vụ {inst.ServiceName} để áp dụng)");
                applied.Add(inst.Instance);
            }
            catch (Exception ex) { msgs.Add($"{inst.Instance}: {ex.Message}"); }
        }
        return new InstallResult(applied.Count > 0, string.Join("; ", msgs), applied);
    }

    /// <summary>
    /// The account comes from the service's ObjectName value in the registry and defaults to NT
    /// SERVICE\&lt;service name&gt; when the key or value is absent. No exception leaves this
    /// method; runner failures and exceptions both become messages.
    /// </summary>
    private static void GrantPrivateKeyToSqlService(string thumbprint, string serviceName, List<string> msgs)
    {
        // SQL cần quyền đọc khóa riêng đúng tài khoản đang chạy dịch vụ.
        try
        {
            string account;
            using (var sc = new System.ServiceProcess.ServiceController(serviceName))
            using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                           .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                account = k?.GetValue("ObjectName") as string ?? @"NT SERVICE\" + serviceName;
            // The script checks MachineKeys first and falls back to the CNG Keys path. With Stop
            // set, any failing step makes r.Success false.
            var ps = $@"$ErrorActionPreference='Stop'
$t = {PowerShellRunner.Quote(thumbprint)}
$c = Get-ChildItem Cert:\LocalMachine\My\$t
$rsa = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($c)
$name = $rsa.Key.UniqueName
$path = Join-Path $env:ProgramData ""Microsoft\Crypto\RSA\MachineKeys\$name""
if (-not (Test-Path $path)) {{ $path = Join-Path $env:ProgramData ""Microsoft\Crypto\Keys\$name"" }}
$acl = Get-Acl $path
$rule = New-Object System.Security.AccessControl.FileSystemAccessRule({PowerShellRunner.Quote(account)}, 'Read', 'Allow')
$acl.AddAccessRule($rule)
Set-Acl -Path $path -AclObject $acl
'OK'";
            var r = PowerShellRunner.RunScript(ps, timeoutSeconds: 120);
            msgs.Add(r.Success ? $"đã cấp quyền đọc khóa riêng cho {account}" : "không cấp được quyền đọc khóa riêng: " + r.All);
        }
        catch (Exception ex) { msgs.Add("cấp quyền khóa riêng lỗi: " + ex.Message); }
    }
}

/// <summary>Lối thoát cho mọi ứng dụng khác: xuất tệp ra thư mục và/hoặc chạy lệnh tùy biến.</summary>
public sealed class CustomHookInstaller : IAppCertInstaller
{
    private readonly OtherAppsSettings _cfg;
    public CustomHookInstaller(OtherAppsSettings cfg) { _cfg = cfg; }
    public string Name => "Xuất tệp + lệnh tùy biến";
    public bool Enabled => _cfg.CustomHook;

    public bool Detect(out string version)
    {
        version = string.IsNullOrWhiteSpace(_cfg.CustomExportDir) ? "" : _cfg.CustomExportDir;
        // The hook counts as present when either an export folder or a command is configured; the
        // version text shows only the folder.
        return !string.IsNullOrWhiteSpace(_cfg.CustomExportDir) || !string.IsNullOrWhiteSpace(_cfg.CustomCommand);
    }

    public IEnumerable<string> KnownDomains() => Array.Empty<string>();

    public InstallResult Install(CertInstallRequest request)
    {
        var applied = new List<string>();
        var msgs = new List<string>();
        try
        {
            // The first domain, or "cert" when there are none, is used both to name the export
            // subfolder (through CsrFactory.SafeName) and to fill the {domain} placeholder.
            var first = request.Domains.FirstOrDefault() ?? "cert";
            var sub = CsrFactory.SafeName(first);

            if (!string.IsNullOrWhiteSpace(_cfg.CustomExportDir))
            {
                var dir = Path.Combine(_cfg.CustomExportDir, sub);
                Directory.CreateDirectory(dir);
                // UTF-8 without a byte order mark, so each PEM file begins directly with its text.
                var enc = new System.Text.UTF8Encoding(false);
                File.WriteAllText(Path.Combine(dir, "cert.crt"), request.CrtPem, enc);
                File.WriteAllText(Path.Combine(dir, "privkey.key"), request.KeyPem, enc);
                File.WriteAllText(Path.Combine(dir, "chain.crt"), request.CaPem, enc);
                // Trailing whitespace on the leaf is trimmed and one newline is added, so the leaf
                // and chain blocks are separated by a single line break.
                File.WriteAllText(Path.Combine(dir, "fullchain.crt"), request.CrtPem.TrimEnd() + "\n" + request.CaPem, enc);
                // The PFX is copied, overwriting any earlier copy, only when the source file
                // exists.
                if (File.Exists(request.PfxPath)) File.Copy(request.PfxPath, Path.Combine(dir, "cert.pfx"), true);
                File.WriteAllText(Path.Combine(dir, "pfx-password.txt"), request.PfxPassword, enc);
                msgs.Add("đã xuất tệp vào " + dir);
                applied.Add(dir);
            }

            if (!string.IsNullOrWhiteSpace(_cfg.CustomCommand))
            {
                // Placeholders are replaced literally and case-sensitively. With no export folder,
                // {dir} becomes just the relative subfolder name, because Path.Combine("", sub)
                // returns sub.
                var cmd = _cfg.CustomCommand
                    .Replace("{domain}", first)
                    .Replace("{thumbprint}", request.Thumbprint)
                    .Replace("{pfx}", request.PfxPath)
                    .Replace("{pfxpass}", request.PfxPassword)
                    .Replace("{dir}", Path.Combine(_cfg.CustomExportDir ?? "", sub));
                // Running through cmd.exe /c lets the configured command use shell syntax such as
                // redirection and chaining.
                var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd)
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                // Both streams are drained asynchronously before waiting, so a child that fills a
                // pipe buffer cannot stall WaitForExit.
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                // 300000 ms is five minutes. On timeout, the whole process tree is killed and then
                // awaited, so ExitCode can be read.
                if (!p.WaitForExit(300000)) { try { p.Kill(true); } catch { } p.WaitForExit(); }
                msgs.Add($"lệnh trả mã {p.ExitCode}: " + (o.Result + e.Result).Trim());
                // A non-zero exit code is still logged but does not count as applied.
                if (p.ExitCode == 0) applied.Add("lệnh tùy biến");
            }
            return new InstallResult(applied.Count > 0, string.Join("; ", msgs), applied);
        }
        catch (Exception ex) { return new InstallResult(false, "Lỗi: " + ex.Message, applied); }
    }
}

/// <summary>
/// FileZilla Server 0.9.x / 1.x: ghi fullchain.pem + privkey.pem cố định rồi trỏ cấu hình tới chúng.
/// </summary>
public sealed class FileZillaInstaller : IAppCertInstaller
{
    private readonly OtherAppsSettings _cfg;
    public FileZillaInstaller(OtherAppsSettings cfg) { _cfg = cfg; }
    public string Name => "FileZilla Server (FTPS)";
    public bool Enabled => _cfg.FileZilla;

    /// <summary>
    /// The 1.x name is tried before the 0.9.x name, both when reading the config directory and when
    /// restarting the service.
    /// </summary>
    private const string ServiceName1X = "filezilla-server";
    private const string ServiceName09 = "FileZilla Server";

    /// <summary>Đường dẫn tệp cấu hình FileZilla Server, hoặc null nếu không tìm thấy.</summary>
    public static string? SettingsFile
    {
        // Recomputed on every access, in this order: the --config-dir from the service command
        // line, the 1.x default under ProgramData, then FileZilla Server.xml under Program Files
        // and Program Files (x86).
        get
        {
            // 1x: thư mục cấu hình nằm trong tham số dòng lệnh của dịch vụ.
            var cfgDir = ConfigDirFromService();
            if (cfgDir != null)
            {
                var f = Path.Combine(cfgDir, "settings.xml");
                if (File.Exists(f)) return f;
            }
            // 1x mặc định
            var pd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "filezilla-server", "settings.xml");
            if (File.Exists(pd)) return pd;
            // 0.9.x
            foreach (var root in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FileZilla Server"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "FileZilla Server") })
            {
                var f = Path.Combine(root, "FileZilla Server.xml");
                if (File.Exists(f)) return f;
            }
            return null;
        }
    }

    private static string? ConfigDirFromService()
    {
        foreach (var svc in new[] { ServiceName1X, ServiceName09 })
        {
            try
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc);
                var img = k?.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(img)) continue;
                var idx = img.IndexOf("--config-dir", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                // Accepts "--config-dir=path" as well as "--config-dir path". A quoted value runs
                // to the closing quote; otherwise it ends at the first space. The path is returned
                // only if the directory exists.
                var rest = img.Substring(idx + "--config-dir".Length).Trim().TrimStart('=', ' ');
                var path = rest.StartsWith("\"") ? rest.Substring(1, rest.IndexOf('"', 1) - 1) : rest.Split(' ')[0];
                if (Directory.Exists(path)) return path;
            }
            catch { }
        }
        return null;
    }

    public bool Detect(out string version)
    {
        version = "";
        var f = SettingsFile;
        if (f == null) return false;
        // The version is inferred from the file name alone: settings.xml means 1.x, anything else
        // means 0.9.x.
        version = f.EndsWith("settings.xml", StringComparison.OrdinalIgnoreCase) ? "1.x" : "0.9.x";
        return true;
    }

    public IEnumerable<string> KnownDomains()
    {
        var fqdn = RemoteDesktopInstaller.SafeFqdn();
        if (!string.IsNullOrWhiteSpace(fqdn)) yield return fqdn;
    }

    /// <summary>
    /// The steps run in order: write the PEMs, back up the config, edit the XML, save, restart.
    /// When nothing matches, the method returns before saving, leaving the config untouched, though
    /// the PEMs and backup already exist.
    /// </summary>
    public InstallResult Install(CertInstallRequest request)
    {
        var applied = new List<string>();
        var msgs = new List<string>();
        var settingsPath = SettingsFile;
        if (settingsPath == null)
            return new InstallResult(false, "Không tìm thấy tệp cấu hình FileZilla Server.", applied);

        try
        {
            // 1) ghi PEM cố định — FileZilla đọc tệp nguồn (không phải kho Windows)
            var dir = Path.Combine(AppPaths.CertDir, "filezilla");
            Directory.CreateDirectory(dir);
            var fullchain = Path.Combine(dir, "fullchain.pem");
            var privkey = Path.Combine(dir, "privkey.pem");
            var enc = new System.Text.UTF8Encoding(false);
            File.WriteAllText(fullchain, request.CrtPem.TrimEnd() + "\n" + request.CaPem, enc);
            File.WriteAllText(privkey, request.KeyPem, enc);

            // 2) sao lưu cấu hình
            AppPaths.EnsureDirectories();
            var backupDir = AppPaths.BackupDir;
            // The backup name is the config name without its extension, a hyphen, the local time
            // as yyyyMMddHHmmss and .xml. An existing file with that name is overwritten.
            var bk = Path.Combine(backupDir, Path.GetFileNameWithoutExtension(settingsPath) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml");
            File.Copy(settingsPath, bk, true);
            msgs.Add("đã sao lưu cấu hình vào " + bk);

            // 3) sửa đường dẫn chứng chỉ trong settings.xml
            var xdoc = XDocument.Load(settingsPath);
            int changed = 0;
            // Elements are matched at any depth by lowercased local name: key-like names get
            // privkey and certificate-like names get fullchain. SetFilePath decides whether each
            // one is actually used.
            foreach (var el in xdoc.Descendants())
            {
                var name = el.Name.LocalName.ToLowerInvariant();
                if (name == "key" || name == "private_key" || name == "keyfile")
                {
                    if (SetFilePath(el, privkey)) changed++;
                }
                else if (name == "certs" || name == "certificate" || name == "certfile" || name == "cert")
                {
                    if (SetFilePath(el, fullchain)) changed++;
                }
            }
            // bản 0.9.x dùng các <Item name="...">
            foreach (var item in xdoc.Descendants("Item"))
            {
                var n = (item.Attribute("name")?.Value ?? "").ToLowerInvariant();
                if (n.Contains("private key file")) { item.Value = privkey; changed++; }
                else if (n.Contains("ssl certificate file") || n == "certificate file") { item.Value = fullchain; changed++; }
            }

            if (changed == 0)
                return new InstallResult(false, "Không nhận ra mục chứng chỉ trong cấu hình FileZilla. Hãy trỏ thủ công tới " + fullchain + " và " + privkey, applied);

            xdoc.Save(settingsPath);
            msgs.Add($"đã cập nhật {changed} mục chứng chỉ trong {Path.GetFileName(settingsPath)}");
            applied.Add(Path.GetFileName(settingsPath));

            // 4) khởi động lại dịch vụ để áp dụng
            RestartService(msgs);
            return new InstallResult(true, string.Join("; ", msgs), applied);
        }
        catch (Exception ex) { return new InstallResult(false, "Lỗi FileZilla: " + ex.Message, applied); }
    }

    /// <summary>
    /// Only elements with no type attribute, or type filepath, and no child elements are used. A
    /// value already equal to the target path, compared case-insensitively, still returns true, so
    /// a renewal saves and restarts. A missing type is set to filepath.
    /// </summary>
    private static bool SetFilePath(XElement el, string path)
    {
        var type = el.Attribute("type")?.Value;
        if (type != null && !type.Equals("filepath", StringComparison.OrdinalIgnoreCase)) return false;
        if (el.HasElements) return false;
        var current = el.Value.Trim();
        if (string.Equals(current, path, StringComparison.OrdinalIgnoreCase)) return true; // đã trỏ đúng tệp (gia hạn lần sau): vẫn lưu và khởi động lại để nạp chứng chỉ mới
        el.Value = path;
        if (type == null) el.SetAttributeValue("type", "filepath");
        return true;
    }

    private static void RestartService(List<string> msgs)
    {
        foreach (var svc in new[] { ServiceName1X, ServiceName09 })
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(svc);
                // Reading Status makes ServiceController look up the service, which throws when
                // that name is not installed, so the catch moves on to the next name.
                var _ = sc.Status;
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                }
                // A stopped service is simply started. The first name that restarts successfully
                // ends the method; if none does, a manual-restart message is added.
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
                msgs.Add("đã khởi động lại dịch vụ " + svc);
                return;
            }
            catch { }
        }
        msgs.Add("cần khởi động lại dịch vụ FileZilla Server để áp dụng");
    }
}
