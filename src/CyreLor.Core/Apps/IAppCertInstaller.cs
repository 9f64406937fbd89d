using CyreLor.Core.Servers;

namespace CyreLor.Core.Apps;

/// <summary>
/// "App agent" giống SysIcon agent: cắm vào cert vừa bán để dịch vụ/app cụ thể
/// tự đăng ký và dùng cert (ví dụ: IIS/HTTP.sys, Apache, NGINX, Symantec VIP,
/// về sau là SSL-VPN). Mỗi cái tự dò xem máy có cần không (Detect) và tự cấu
/// hình (Install), chạy SAU khi cert đã import xong — đăng ký thêm các sản
/// phẩm mới chỉ cần viết 1 lớp mới implement interface này rồi đăng ký vào
/// <see cref="AppInstallers.CreateDefault"/>, không đụng code cũ.
/// </summary>
public interface IAppCertInstaller
{
    /// <summary>
    /// A fixed display label in every implementation shown. Detect's version out-parameter is
    /// likewise only a label: it holds a version, a state or a path, and an empty string when
    /// nothing is found.
    /// </summary>
    string Name { get; }

    /// <summary>App này có đang chạy/hiện diện trên máy không? Không có thì bỏ qua, không lỗi.</summary>
    bool Detect(out string version);

    /// <summary>Có bật hay không (tắt hẳn = không dò, không chạy, khác với "không cần").</summary>
    bool Enabled { get; }

    /// <summary>Domain SSL sẵn có trên app này (main + alias) — hiện gợi ý cho user
    /// chọn khi mua cert, giúp đỡ thao tác thủ công cả khi cert không liên quan Web Host
    /// (ví dụ gắn cho SSL-VPN, SQL Server, FTP...). Không biết/không có thì trả rỗng.</summary>
    IEnumerable<string> KnownDomains();

    /// <summary>Dò + cấu hình, giống <see cref="IWebHostManager.InstallCertificate"/>.
    /// Chỉ gọi khi <see cref="Detect"/> thấy app đang tồn tại.</summary>
    InstallResult Install(CertInstallRequest request);
}
