/*
 * Finds an installed Exchange Server from its Setup registry key and runs the Exchange management
 * cmdlets through generated PowerShell scripts. Each instance method first calls Detect. It then
 * puts SnapinHeader in front of its own script so the cmdlets are available, runs the result with
 * PowerShellRunner.RunScript, and parses the JSON the script prints. ListCertificates also
 * supplies the backup taken before an install, and GetRequiredNames supplies CheckCoverage when no
 * names are passed in. Most failures are logged through AppLog and returned as empty lists or a
 * failed InstallResult rather than thrown.
 */
using Microsoft.Win32;
using CyreLor.Core.Certificates;

namespace CyreLor.Core.Servers;

/// <summary>
/// Phát hiện Exchange và quản lý chứng chỉ máy chủ Exchange (thao tác qua cmdlet PowerShell chính chủ).
/// </summary>
public sealed class ExchangeManager
{
    /// <summary>Phát hiện Exchange Server cài trên máy (theo khóa đăng ký Setup).</summary>
    public static ExchangeInfo Detect()
    {
        (string Root, string Snapin)[] roots =
        {
            ("v15", "Microsoft.Exchange.Management.PowerShell.SnapIn") /* 2013/2016/2019 */,
            ("v14", "Microsoft.Exchange.Management.PowerShell.E2010") /* 2010 */,
            ("v8", "Microsoft.Exchange.Management.PowerShell.Admin") /* 2007 */
        };
        // Roots are tried in order from newest to oldest, and the first one with a readable Setup
        // key wins, so a machine carrying both v15 and v14 keys is reported as v15.
        foreach (var (root, snap) in roots)
        {
            // Errors are handled separately for each root, so a registry failure on one root only
            // skips it and lets the next root be tried.
            try
            {
                // The 64-bit view is requested so a 32-bit process still reads the native Setup
                // key rather than the redirected one.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey($@"SOFTWARE\Microsoft\ExchangeServer\{root}\Setup");
                if (key == null) continue;
                var installPath = key.GetValue("MsiInstallPath") as string ?? "";
                // A version value that is missing or not stored as an integer falls back to 0
                // through the as int? cast.
                var major = key.GetValue("MsiProductMajor") as int? ?? 0;
                var minor = key.GetValue("MsiProductMinor") as int? ?? 0;
                var build = key.GetValue("MsiBuildMajor") as int? ?? 0;
                var build2 = key.GetValue("MsiBuildMinor") as int? ?? 0;
                // For example, values 15, 2, 1118 and 7 give "15.2.1118.7". Under v15 a minor of 2
                // with build 1118 takes the "Exchange 2019" branch, while build 2562 or higher
                // gets the "/ SE" label.
                var ver = $"{major}.{minor}.{build}.{build2}";
                string friendly = root switch
                {
                    "v8" => "Exchange 2007",
                    "v14" => "Exchange 2010",
                    _ => minor switch
                    {
                        0 => "Exchange 2013",
                        1 => "Exchange 2016",
                        2 => build >= 2562 ? "Exchange 2019 / SE" : "Exchange 2019",
                        _ => "Exchange " + ver
                    }
                };
                // The snap-in name returned here is the first one SnapinHeader tries, ahead of its
                // fixed list.
                return new ExchangeInfo(true, ver, friendly, installPath, snap);
            }
            catch
            {
            }
        }
        // Reached when no root has a Setup key or every root threw.
        return ExchangeInfo.None;
    }

    /// <summary>
    /// A PowerShell prelude for every Exchange script. It stops on errors and then tries, in order:
    /// cmdlets already present, RemoteExchange.ps1 under the ExchangeInstallPath environment
    /// variable, each snap-in starting with the detected one, and RemoteExchange.ps1 under the
    /// registry install path. If none works, it exits with code 2. The $$ raw string keeps single
    /// braces literal for PowerShell, and only {{ }} inserts C# values.
    /// </summary>
    private static string SnapinHeader(ExchangeInfo info) => $$"""
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
function Load-Exchange {
  if (Get-Command Get-ExchangeCertificate -ErrorAction SilentlyContinue) { return $true }
  # cách Microsoft dùng cho Exchange 2013 trở lên (giống lối tắt Exchange Management Shell)
  $remote0 = Join-Path "$env:ExchangeInstallPath" 'Bin\RemoteExchange.ps1'
  if ("$env:ExchangeInstallPath" -ne '' -and (Test-Path $remote0)) {
    try { . $remote0; Connect-ExchangeServer -auto -ClientApplication:ManagementShell; if (Get-Command Get-ExchangeCertificate -ErrorAction SilentlyContinue) { return $true } } catch { }
  }
  foreach ($sn in @({{PowerShellRunner.Quote(info.SnapinName)}},
                    'Microsoft.Exchange.Management.PowerShell.SnapIn',
                    'Microsoft.Exchange.Management.PowerShell.E2010',
                    'Microsoft.Exchange.Management.PowerShell.Admin')) {
    try { Add-PSSnapin $sn -ErrorAction Stop; return $true } catch { }
  }
  $remote = Join-Path {{PowerShellRunner.Quote(info.InstallPath)}} 'bin\RemoteExchange.ps1'
  if (Test-Path $remote) {
    try { . $remote; Connect-ExchangeServer -auto -ClientApplication:ManagementShell; return $true } catch { }
  }
  return $false
}
if (-not (Load-Exchange)) { Write-Error 'Không nạp được môi trường quản trị Exchange (snap-in).'; exit 2 }
""";

    /// <summary>Danh sách chứng chỉ đang cài trên Exchange.</summary>
    public List<ExchangeCertEntry> ListCertificates()
    {
        // Detect runs again on every call, so a removal of Exchange is seen without restarting.
        var info = Detect();
        if (!info.Installed) return new List<ExchangeCertEntry>();
        var r = PowerShellRunner.RunScript(SnapinHeader(info) + """

$ra = @()
foreach ($c in Get-ExchangeCertificate) {
  $ra += [pscustomobject]@{
    Thumbprint = $c.Thumbprint
    Subject    = [string]$c.Subject
    Services   = [string]$c.Services
    NotAfter   = $c.NotAfter.ToString('yyyy-MM-dd HH:mm:ss')
    Domains    = @($c.CertificateDomains | ForEach-Object { [string]$_ })
  }
}
$ra | ConvertTo-Json -Depth 4 -Compress
""", 180);
        // A failed run gives the same empty list as a server with no certificates; only the log
        // tells the two apart.
        if (!r.Success) { AppLog.Warn("Không đọc được danh sách chứng chỉ Exchange: " + r.All, "exchange"); return new List<ExchangeCertEntry>(); }
        return ParseCertList(r.Output);
    }

    /// <summary>
    /// Turns the script's JSON into entries, with domains lowercased. If parsing fails partway, the
    /// entries read so far are still returned.
    /// </summary>
    private static List<ExchangeCertEntry> ParseCertList(string json)
    {
        var list = new List<ExchangeCertEntry>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json.Trim());
            // ConvertTo-Json prints a bare object instead of an array when there is exactly one
            // certificate, so a non-array root is wrapped as a single item.
            var items = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<System.Text.Json.JsonElement> { doc.RootElement };
            foreach (var it in items)
            {
                var domains = new List<string>();
                if (it.TryGetProperty("Domains", out var dArr))
                {
                    // Domains may arrive as an array or as one plain string, and both shapes are
                    // accepted. Blank names are dropped.
                    if (dArr.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (var d in dArr.EnumerateArray()) { var s = d.GetString(); if (!string.IsNullOrWhiteSpace(s)) domains.Add(s!.ToLowerInvariant()); }
                    else if (dArr.ValueKind == System.Text.Json.JsonValueKind.String) domains.Add(dArr.GetString()!.ToLowerInvariant());
                }
                // The script writes the date as yyyy-MM-dd HH:mm:ss. A missing or unparsable value
                // leaves notAfter at DateTime.MinValue instead of skipping the entry.
                DateTime.TryParse(it.TryGetProperty("NotAfter", out var na) ? na.GetString() : null, out var notAfter);
                list.Add(new ExchangeCertEntry(
                    it.TryGetProperty("Thumbprint", out var tp) ? tp.GetString() ?? "" : "",
                    it.TryGetProperty("Subject", out var sj) ? sj.GetString() ?? "" : "",
                    it.TryGetProperty("Services", out var sv) ? sv.GetString() ?? "" : "",
                    notAfter, domains));
            }
        }
        catch (Exception ex) { AppLog.Warn("Không đọc được JSON chứng chỉ Exchange: " + ex.Message, "exchange"); }
        return list;
    }

    /// <summary>Thu thập các tên máy chủ Exchange đang dùng (URL thư mục ảo, autodiscover, connector, tên miền chấp nhận).</summary>
    public List<string> GetRequiredNames()
    {
        var info = Detect();
        if (!info.Installed) return new List<string>();
        var r = PowerShellRunner.RunScript(SnapinHeader(info) + """

$names = New-Object System.Collections.Generic.List[string]
function Add-Url($u) {
  if ($null -ne $u -and "$u" -ne '') {
    try { $h = ([uri]"$u").Host } catch { $h = '' }
    if ($h -ne '') { $names.Add($h.ToLower()) }
  }
}
foreach ($cmd in 'Get-OwaVirtualDirectory','Get-EcpVirtualDirectory','Get-WebServicesVirtualDirectory','Get-ActiveSyncVirtualDirectory','Get-OabVirtualDirectory','Get-MapiVirtualDirectory','Get-PowerShellVirtualDirectory') {
  if (Get-Command $cmd -ErrorAction SilentlyContinue) {
    try { & $cmd -ADPropertiesOnly -ErrorAction SilentlyContinue | ForEach-Object { Add-Url $_.InternalUrl; Add-Url $_.ExternalUrl } } catch { }
  }
}
foreach ($cmd in 'Get-ClientAccessService','Get-ClientAccessServer') {
  if (Get-Command $cmd -ErrorAction SilentlyContinue) {
    try { & $cmd -ErrorAction SilentlyContinue | ForEach-Object { Add-Url $_.AutoDiscoverServiceInternalUri } } catch { }
    break
  }
}
foreach ($cmd in 'Get-TransportService','Get-TransportServer') {
  if (Get-Command $cmd -ErrorAction SilentlyContinue) {
    try { & $cmd -ErrorAction SilentlyContinue | ForEach-Object { if ($_.InternalTransportCertificateThumbprint) { } } } catch { }
    break
  }
}
try { Get-SendConnector -ErrorAction SilentlyContinue | ForEach-Object { if ($_.Fqdn) { $names.Add(([string]$_.Fqdn).ToLower()) } } } catch { }
try { Get-ReceiveConnector -ErrorAction SilentlyContinue | ForEach-Object { if ($_.Fqdn) { $names.Add(([string]$_.Fqdn).ToLower()) } } } catch { }
try { Get-AcceptedDomain -ErrorAction SilentlyContinue | ForEach-Object { $names.Add(('autodiscover.' + [string]$_.DomainName).ToLower()) } } catch { }
$names | Sort-Object -Unique | ConvertTo-Json -Compress
""", 240);
        var list = new List<string>();
        if (!r.Success)
        {
            AppLog.Warn("Không lấy được danh sách tên miền Exchange: " + r.All, "exchange");
            return list;
        }
        try
        {
            // An empty name set prints nothing, so neither branch matches and an empty list is
            // returned.
            var t = r.Output.Trim();
            // Two or more names come back as a JSON array, while a single name comes back as a
            // bare JSON string, handled below.
            if (t.StartsWith("["))
            {
                using var d = System.Text.Json.JsonDocument.Parse(t);
                foreach (var e in d.RootElement.EnumerateArray())
                {
                    var s = e.GetString();
                    // Duplicates are compared case-sensitively, which works because the script
                    // already lowercased every name.
                    if (!string.IsNullOrWhiteSpace(s) && !list.Contains(s!)) list.Add(s!);
                }
            }
            else if (t.StartsWith("\""))
            {
                var s = System.Text.Json.JsonSerializer.Deserialize<string>(t);
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
            }
        }
        catch (Exception ex) { AppLog.Warn("Không đọc được danh sách tên Exchange: " + ex.Message, "exchange"); }
        return list;
    }

    /// <summary>Kiểm tra chứng chỉ có đủ các tên mà Exchange yêu cầu không.</summary>
    public (bool Ok, List<string> Missing) CheckCoverage(IEnumerable<string> certDomains, IEnumerable<string>? requiredNames = null)
    {
        // When requiredNames is null, PowerShell runs through GetRequiredNames. Names are trimmed
        // and lowercased, and those without a dot are dropped. For example, ["Mail.Example.com ",
        // "EX01"] becomes ["mail.example.com"]. An empty required list makes the result Ok.
        var required = (requiredNames ?? GetRequiredNames()).Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0 && n.Contains('.')).Distinct().ToList();
        var have = certDomains.Select(d => d.Trim().ToLowerInvariant()).ToList();
        // A required name counts as covered when CertTools.DomainMatches accepts it against at
        // least one certificate domain.
        var missing = required.Where(n => !have.Any(h => CertTools.DomainMatches(h, n))).ToList();
        return (missing.Count == 0, missing);
    }

    /// <summary>
    /// Cài PFX vào Exchange rồi gán dịch vụ (Import-ExchangeCertificate / Enable-ExchangeCertificate),
    /// sau khi lưu hiện trạng chứng chỉ vào thư mục sao lưu.
    /// </summary>
    /// <param name="pfxPath">Đường dẫn tệp PFX.</param>
    /// <param name="pfxPassword">Mật khẩu PFX.</param>
    /// <param name="services">Dịch vụ gán (vd "IIS,SMTP" hoặc "IIS,POP,IMAP").</param>
    /// <param name="restartIis">Có iisreset sau khi gán không.</param>
    public InstallResult InstallCertificate(string pfxPath, string pfxPassword, string services, bool restartIis)
    {
        var log = new List<string>();
        var info = Detect();
        if (!info.Installed) return new InstallResult(false, "Máy này không cài Exchange.", log);
        if (!File.Exists(pfxPath)) return new InstallResult(false, "Không thấy tệp PFX: " + pfxPath, log);

        // This snapshot is taken before the import so the backup file records which thumbprint and
        // services were active, for later use with Rollback.
        var before = ListCertificates();
        try
        {
            // The file name carries a local timestamp to the second, so two installs in the same
            // second write to the same file.
            var backup = Path.Combine(AppPaths.BackupDir, $"exchange-certs-{DateTime.Now:yyyyMMddHHmmss}.json");
            AppPaths.EnsureDirectories();
            // A backup failure is only logged, and the install goes ahead without it.
            File.WriteAllText(backup, System.Text.Json.JsonSerializer.Serialize(before, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
            log.Add("Đã lưu hiện trạng chứng chỉ Exchange vào " + backup);
        }
        catch (Exception ex) { AppLog.Warn("Không lưu được hiện trạng Exchange: " + ex.Message, "exchange"); }

        // The import tries three forms in turn: byte data with an exportable key, byte data alone,
        // then -Path. Enable-ExchangeCertificate is retried without -DoNotRequireSsl if that
        // switch is rejected. Every error inside the try is stored in $out.error, so the script
        // still prints its JSON line. Services are read back from Exchange afterwards, so svcUsed
        // reflects what Exchange reports.
        var r = PowerShellRunner.RunScript(SnapinHeader(info) + $$"""

$pfx = {{PowerShellRunner.Quote(pfxPath)}}
$pw  = ConvertTo-SecureString -String {{PowerShellRunner.Quote(pfxPassword)}} -AsPlainText -Force
$svc = {{PowerShellRunner.Quote(services)}}
$out = [ordered]@{ steps = @(); thumbprint = ''; services = ''; error = '' }

try {
  $bytes = [System.IO.File]::ReadAllBytes($pfx)
  $cert = $null
  try {
    # Exchange 2010 trở lên: nạp bằng mảng byte
    $cert = Import-ExchangeCertificate -FileData $bytes -Password $pw -PrivateKeyExportable $true -ErrorAction Stop
  } catch {
    try {
      $cert = Import-ExchangeCertificate -FileData $bytes -Password $pw -ErrorAction Stop
    } catch {
      # Exchange 2007: dùng -Path
      $cert = Import-ExchangeCertificate -Path $pfx -Password $pw -ErrorAction Stop
    }
  }
  if ($null -eq $cert) { throw 'Import-ExchangeCertificate không trả về chứng chỉ.' }
  $thumb = $cert.Thumbprint
  if (-not $thumb) { $thumb = ($cert | Select-Object -First 1).Thumbprint }
  $out.thumbprint = "$thumb"
  $out.steps += "Đã nạp chứng chỉ vào Exchange, thumbprint $thumb"

  # -DoNotRequireSsl: không để Exchange tự bật "Require SSL" trên Default Web Site
  try {
    Enable-ExchangeCertificate -Thumbprint $thumb -Services $svc -Force -Confirm:$false -DoNotRequireSsl -ErrorAction Stop
  } catch {
    Enable-ExchangeCertificate -Thumbprint $thumb -Services $svc -Force -Confirm:$false -ErrorAction Stop
  }
  $out.steps += "Đã bật dịch vụ $svc cho chứng chỉ"

  # cảnh báo Receive Connector đang ghim tên chứng chỉ cũ (KB 2989382 / TlsCertificateName)
  if ($svc -match 'SMTP') {
    try {
      $pinned = @(Get-ReceiveConnector -ErrorAction SilentlyContinue | Where-Object { $_.TlsCertificateName })
      foreach ($rc in $pinned) { $out.steps += "Luu y: Receive Connector '" + $rc.Identity + "' dang ghim TlsCertificateName, can cap nhat theo chung chi moi" }
    } catch { }
  }

  $now = Get-ExchangeCertificate -Thumbprint $thumb
  $out.services = [string]$now.Services
  $out.steps += "Kiểm tra lại: dịch vụ đang bật = " + $out.services
} catch {
  $out.error = $_.Exception.Message
}
$out | ConvertTo-Json -Depth 4 -Compress
""", 600);

        // WinRM enveloping có thể thêm dòng #< CLIXML phía trước JSON
        var raw = r.Output.Trim();
        // err starts from the runner's error only when the run itself failed.
        string thumb = "", svcUsed = "", err = r.Success ? "" : r.Error;
        try
        {
            // Only the last line is parsed, because -Compress puts the whole object on one line.
            // With no newline, LastIndexOf gives -1 and start becomes 0. For "#< CLIXML\n{...}",
            // start points at the '{'.
            var start = raw.LastIndexOf('\n') + 1;   // ConvertTo-Json -Compress: một dòng cuối (chuỗi bên trong có thể chứa '{')
            if (start < raw.Length && raw[start] == '{')
            {
                using var d = System.Text.Json.JsonDocument.Parse(raw[start..]);
                var root = d.RootElement;
                thumb = root.TryGetProperty("thumbprint", out var tp) ? tp.GetString() ?? "" : "";
                svcUsed = root.TryGetProperty("services", out var sv) ? sv.GetString() ?? "" : "";
                // A present error field, even an empty one, replaces the runner's error.
                err = root.TryGetProperty("error", out var er) ? er.GetString() ?? err : err;
                if (root.TryGetProperty("steps", out var steps) && steps.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var s in steps.EnumerateArray())
                    {
                        var line = s.GetString();
                        if (!string.IsNullOrWhiteSpace(line)) log.Add(line!);
                    }
            }
        }
        catch (Exception ex) { AppLog.Warn("Không đọc được kết quả PowerShell của Exchange: " + ex.Message, "exchange"); }

        // Success needs both an empty error and a thumbprint. Output that could not be parsed
        // leaves thumb empty, so it is reported as a failure.
        if (!string.IsNullOrWhiteSpace(err) || string.IsNullOrWhiteSpace(thumb))
        {
            // If there is no specific error text, the runner's full output is reported instead.
            var msg = string.IsNullOrWhiteSpace(err) ? r.All : err!;
            AppLog.Error("Exchange: cài chứng chỉ thất bại: " + msg, null, "exchange");
            return new InstallResult(false, "Exchange: " + msg, log);
        }

        // IIS is reset only after a successful bind. A failed reset is only logged and does not
        // change the successful result.
        if (restartIis)
        {
            var ir = PowerShellRunner.RunScript("iisreset /noforce | Out-String", 300);
            log.Add(ir.Success ? "Đã khởi động lại IIS (iisreset /noforce)" : "Khởi động lại IIS thất bại: " + ir.All);
        }
        AppLog.Info("Exchange: đã gán chứng chỉ " + thumb + " cho dịch vụ " + svcUsed, "exchange");
        return new InstallResult(true, $"Exchange đã dùng chứng chỉ {thumb} cho dịch vụ {svcUsed}.", log);
    }

    /// <summary>
    /// Quay lại chứng chỉ cũ bằng cách gắn lại dịch vụ cho thumbprint đã có trong kho
    /// (không xóa chứng chỉ — chứng chỉ luôn còn sẵn).
    /// </summary>
    public InstallResult Rollback(string thumbprint, string services)
    {
        var info = Detect();
        var log = new List<string>();
        if (!info.Installed) return new InstallResult(false, "Máy này không cài Exchange.", log);
        // A single-$ interpolated string is used here, so braces insert C# values directly. The
        // 'OK' line prints only if Enable-ExchangeCertificate did not stop the script under the
        // Stop preference.
        var r = PowerShellRunner.RunScript(SnapinHeader(info) + $"""

Enable-ExchangeCertificate -Thumbprint {PowerShellRunner.Quote(thumbprint)} -Services {PowerShellRunner.Quote(services)} -Force
'OK'
""", 300);
        // The full runner output is kept in the log whether or not the run succeeded.
        log.Add(r.All);
        return new InstallResult(r.Success, r.Success ? "Đã quay lại chứng chỉ cũ " + thumbprint : "Không quay lại được: " + r.All, log);
    }
}

/// <summary>Một dòng chứng chỉ Exchange (đọc từ Get-ExchangeCertificate).</summary>
/// <param name="Thumbprint">Vân tay của chứng chỉ.</param>
/// <param name="Subject">Chủ thể chứng chỉ.</param>
/// <param name="Services">Dịch vụ đang gán (vd IIS,SMTP).</param>
/// <param name="NotAfter">Ngày hết hạn.</param>
/// <param name="Domains">Các tên do chứng chỉ bảo vệ.</param>
public sealed record ExchangeCertEntry(string Thumbprint, string Subject, string Services, DateTime NotAfter, List<string> Domains);
