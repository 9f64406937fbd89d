using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CyreLor.Core.Config;

/// <summary>
/// Cấu hình của agent: một tệp JSON (<see cref="AppPaths.ConfigFile"/>) dùng chung cho giao diện và dịch vụ.
/// Các khóa bí mật (API key, PIN, token) nằm trong cùng tệp nhưng tách khỏi <see cref="Current"/>.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>
    /// Enums are written as names, not numbers, and the file is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Serializes Load and Save within this process only; another process using the same file is
    /// not covered.
    /// </summary>
    private readonly object _lock = new();

    public string FilePath { get; }
    public AppConfig Current { get; private set; } = new();

    public ConfigStore(string? path = null)
    {
        FilePath = path ?? AppPaths.ConfigFile;
        // Loading happens at construction. A missing or unreadable file gives defaults.
        Load();
    }

    // ---- Khóa bí mật ----
    public string ApiKey { get => Current.Secrets.ApiKey; set => Current.Secrets.ApiKey = value ?? ""; }
    public string CloudflareToken { get => Current.Secrets.CloudflareToken; set => Current.Secrets.CloudflareToken = value ?? ""; }
    public string TelegramToken { get => Current.Secrets.TelegramToken; set => Current.Secrets.TelegramToken = value ?? ""; }
    public string PleskApiKey { get => Current.Secrets.PleskApiKey; set => Current.Secrets.PleskApiKey = value ?? ""; }
    public string PleskPassword { get => Current.Secrets.PleskPassword; set => Current.Secrets.PleskPassword = value ?? ""; }

    /// <summary>Các mã PIN đơn, ngăn bằng dấu phẩy.</summary>
    public string OrderPin { get => Current.Secrets.OrderPin; set => Current.Secrets.OrderPin = value ?? ""; }

    /// <summary>
    /// For example, "a, b,,a" gives ["a", "b"] in first-seen order; blank entries are dropped.
    /// </summary>
    public List<string> OrderPins => OrderPin.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();

    /// <summary>Chế độ PIN: không có API key, chỉ có mã PIN của đơn.</summary>
    public bool DungPinDon => string.IsNullOrWhiteSpace(ApiKey) && OrderPins.Count > 0;

    public void Load()
    {
        lock (_lock)
        {
            AppConfig moi;
            try
            {
                // A file holding just JSON null also falls back to defaults.
                moi = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath, Encoding.UTF8), JsonOpts) ?? new AppConfig()
                    : new AppConfig();
            }
            catch (Exception ex)
            {
                AppLog.Error("Không đọc được config.json, dùng mặc định", ex, "config");
                moi = new AppConfig();
            }
            // Cập nhật tại chỗ: IisManager, PleskManager, AppInstallers giữ các mục của Current từ lúc dựng.
            foreach (var muc in typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                foreach (var p in muc.PropertyType.GetProperties().Where(p => p.CanWrite))
                    p.SetValue(muc.GetValue(Current), p.GetValue(muc.GetValue(moi)));
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            // The folder is created so the first save on a new machine works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // The JSON is fully written to a .tmp file before it overwrites the real file, so a
            // failed write leaves the old config intact.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonOpts), Encoding.UTF8);
            File.Copy(tmp, FilePath, overwrite: true);
            File.Delete(tmp);
        }
    }

    /// <summary>Tệp PIN do bộ cài đặt để lại (pin.txt trong thư mục dữ liệu): nhập vào cấu hình rồi xóa.</summary>
    public void NhapPinTuTep()
    {
        string tep = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath))!, "pin.txt");
        try
        {
            if (!File.Exists(tep)) return;
            var noiDung = File.ReadAllText(tep, Encoding.UTF8);
            var moi = TachDanhSachPin(noiDung);
            // A file with no usable PIN is left in place.
            if (moi.Count == 0) return;
            // New PINs are merged with the existing ones without duplicates.
            OrderPin = string.Join(",", OrderPins.Concat(moi).Distinct());
            var maDon = TachMaDon(noiDung);
            // The order code is stored only when exactly one PIN exists overall, matching the
            // meaning of PinOrder.
            if (OrderPins.Count == 1 && maDon != "") Current.Api.PinOrder = maDon;
            Save();
            // The file is deleted only after Save succeeds. On an exception it stays and is read
            // again on the next call.
            File.Delete(tep);
            AppLog.Info($"Đã nhập {moi.Count} mã PIN từ {tep}.", "config");
        }
        catch (Exception ex) { AppLog.Error("Không nhập được mã PIN từ tệp", ex, "config"); }
    }

    /// <summary>Tách các mã PIN từ chữ dán vào: mã trần (mỗi dòng/dấu phẩy một mã) hoặc đường dẫn có ?pin=.</summary>
    public static List<string> TachDanhSachPin(string? text)
    {
        var kq = new List<string>();
        // Tokens are split on whitespace, commas and semicolons.
        foreach (var tu in Regex.Split(text ?? "", @"[\s,;]+"))
        {
            if (tu.Length == 0) continue;
            var m = Regex.Match(tu, @"[?&]pin=([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase);
            string? pin = m.Success ? m.Groups[1].Value
                : tu.Contains("://") || tu.Contains('=') || tu.Contains('/') ? null
                : Regex.IsMatch(tu, @"^[A-Za-z0-9_\-]{4,}$") ? tu : null;
            if (pin != null && !kq.Contains(pin)) kq.Add(pin);
        }
        return kq;
    }

    /// <summary>Mã đơn như API trả (chữ cái đầu rồi chữ số, vd. M01001): tham số order=/id= trong đường dẫn, hoặc mã trần.</summary>
    public static string TachMaDon(string? text)
    {
        var s = (text ?? "").Trim();
        // "...?order=M01001" gives "M01001". Otherwise the whole text must be letters then digits,
        // like "M01001" or "1001", or the result is "".
        var m = Regex.Match(s, @"[?&](?:order|id|ma_don)=([A-Za-z]*\d+)", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value;
        return Regex.IsMatch(s, @"^[A-Za-z]*\d+$") ? s : "";
    }
}

public sealed class AppConfig
{
    public UiSettings Ui { get; set; } = new();
    public ApiSettings Api { get; set; } = new();
    public ScheduleSettings Schedule { get; set; } = new();
    public CertSettings Cert { get; set; } = new();
    public ContactSettings Contact { get; set; } = new();
    public RenewSettings Renew { get; set; } = new();
    public DcvSettings Dcv { get; set; } = new();
    public IisSettings Iis { get; set; } = new();
    public RootCaSettings RootCa { get; set; } = new();
    public PleskSettings Plesk { get; set; } = new();
    public ExchangeSettings Exchange { get; set; } = new();
    public OtherAppsSettings Apps { get; set; } = new();
    public TelegramSettings Telegram { get; set; } = new();
    public QuanLySettings QuanLy { get; set; } = new();

    /// <summary>
    /// JsonInclude lets this internal section be written to and read from the same file. Load walks
    /// NonPublic properties so it is refreshed in place as well.
    /// </summary>
    [JsonInclude] internal SecretSettings Secrets { get; set; } = new();
}

internal sealed class SecretSettings
{
    public string ApiKey { get; set; } = "";
    public string OrderPin { get; set; } = "";
    public string CloudflareToken { get; set; } = "";
    public string TelegramToken { get; set; } = "";
    public string PleskApiKey { get; set; } = "";
    public string PleskPassword { get; set; } = "";
}

public sealed class UiSettings
{
    public float BaseFontSize { get; set; } = 9f;
}

public sealed class ApiSettings
{
    public string BaseUrl { get; set; } = "https://seldadex.com/DatMua/apiv2";
    /// <summary>Mã đơn khi máy chỉ có một mã PIN.</summary>
    public string PinOrder { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 60;
    public int CacheSeconds { get; set; } = 30;
    public int CacheSecondsCatalog { get; set; } = 3600;
    /// <summary>Chỉ lấy đơn của các khách này (mã khách); rỗng = mọi đơn.</summary>
    public List<int> CustomerFilter { get; set; } = new();
}

public sealed class ScheduleSettings
{
    public string DailyCheckAt { get; set; } = "03:30";
    public int ScanIntervalMinutes { get; set; } = 60;
}

public sealed class CertSettings
{
    public KeyMode KeyMode { get; set; } = KeyMode.Local;
    public int KeySize { get; set; } = 2048;
    public CsrSettings Csr { get; set; } = new();
    public int ReissueDaysBefore { get; set; } = 30;
    public bool AutoReissue { get; set; } = true;
    public bool AutoInstall { get; set; } = true;
    public ReissueMode ReissueMode { get; set; } = ReissueMode.BeforeExpiry;
    public int ReissueEveryDays { get; set; } = 0;
    public int BackupKeepDays { get; set; } = 30;
}

public sealed class CsrSettings
{
    public string Organization { get; set; } = "";
    public string Department { get; set; } = "";
    public string Locality { get; set; } = "";
    public string State { get; set; } = "";
    public string Country { get; set; } = "VN";
    public string Email { get; set; } = "";
}

/// <summary>Thông tin liên hệ mặc định khi mua chứng chỉ.</summary>
public sealed class ContactSettings
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string OrgName { get; set; } = "";
    public string OrgTax { get; set; } = "";
    public string OrgDivision { get; set; } = "";
    public string OrgPhone { get; set; } = "";
    public string OrgAddress { get; set; } = "";
    public string OrgCity { get; set; } = "";
    public string OrgRegion { get; set; } = "";
    public string OrgPostal { get; set; } = "";
}

public sealed class RenewSettings
{
    public RenewMode Mode { get; set; } = RenewMode.Notify;
    public int DaysBefore { get; set; } = 30;
    /// <summary>0 = không tự trừ tiền.</summary>
    public long MaxAmountVnd { get; set; }
    public long MaxMonthlyVnd { get; set; }
}

public sealed class DcvSettings
{
    public bool Enabled { get; set; } = true;
    public List<string> Order { get; set; } = new() { "http", "dns" };
    public bool CloudflareEnabled { get; set; }
    public int MaxAttempts { get; set; } = 5;
    public int RecheckIntervalMinutes { get; set; } = 30;
    public int MinRecheckMinutes { get; set; } = 5;
    /// <summary>Địa chỉ API của Cloudflare.</summary>
    public string CloudflareApiUrl { get; set; } = "https://api.cloudflare.com/client/v4";
    /// <summary>Máy phân giải DNS-over-HTTPS (JSON) để đối chiếu bản ghi DCV.</summary>
    public string DohUrl { get; set; } = "https://cloudflare-dns.com/dns-query";
    /// <summary>Thư mục gốc web khai thêm theo tên miền.</summary>
    public Dictionary<string, string> ExtraWebRoots { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class IisSettings
{
    public bool Enabled { get; set; } = true;
    public bool CreateMissingBinding { get; set; } = true;
    public bool UseSni { get; set; } = true;
    public int HttpsPort { get; set; } = 443;
    public List<string> ExcludeSites { get; set; } = new() { "Exchange Back End" };
}

public sealed class RootCaSettings
{
    public bool PreferLegacyChain { get; set; }
    public bool CompatDisableAutoUpdate { get; set; }
    public bool AutoInstallIntermediates { get; set; } = true;
    public bool AutoInstallBundledRoots { get; set; } = true;
    public bool TestAfterInstall { get; set; } = true;
}

public sealed class PleskSettings
{
    /// <summary>null = tự dò.</summary>
    public bool? Enabled { get; set; }
    public string ApiUrl { get; set; } = "https://localhost:8443";
    public string UserName { get; set; } = "admin";
    public bool AcceptSelfSignedCert { get; set; } = true;
}

public sealed class ExchangeSettings
{
    /// <summary>null = tự dò.</summary>
    public bool? Enabled { get; set; }
    public List<string> Services { get; set; } = new() { "IIS", "SMTP" };
    public bool SmtpOnlyIfCovered { get; set; } = true;
    public bool RestartIisAfterInstall { get; set; }
}

public sealed class OtherAppsSettings
{
    public bool Apache { get; set; } = true;
    public bool Nginx { get; set; } = true;
    public bool MDaemon { get; set; } = true;
    public bool FileZilla { get; set; } = true;
    public bool RemoteDesktop { get; set; }
    public bool SqlServer { get; set; }
    public bool CustomHook { get; set; }
    public string CustomExportDir { get; set; } = "";
    public string CustomCommand { get; set; } = "";
}

public sealed class TelegramSettings
{
    /// <summary>Địa chỉ Bot API; {token} được thay bằng token của bot.</summary>
    public string ApiUrl { get; set; } = "https://api.telegram.org/bot{token}/";
    public bool Enabled { get; set; }
    public string ChatId { get; set; } = "";
    public bool NotifySuccess { get; set; } = true;
    public bool AllowCommands { get; set; } = true;
    public List<string> AllowedChatIds { get; set; } = new();
    public bool AutoPair { get; set; } = true;
    public int PollSeconds { get; set; } = 3;
}

public sealed class QuanLySettings
{
    public CheDoQuanLy CheDo { get; set; } = CheDoQuanLy.TatCa;
    public List<string> DanhSachDon { get; set; } = new();
    public List<string> MauTenMien { get; set; } = new();
}
