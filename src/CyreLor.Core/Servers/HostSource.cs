namespace CyreLor.Core.Servers;

/// <summary>
/// Tags which kind of host a WebSiteInfo came from; IisManager reports Iis.
/// </summary>
public enum HostSource
{
    /// <summary>IIS thật (chưa rõ Plesk hay không) — dò qua Microsoft.Web.Administration/appcmd.</summary>
    Iis = 0,
    /// <summary>Plesk (có hoặc không kèm IIS) — cài cert vào IIS binding VÀ bridge vào vhost Nginx/Apache.</summary>
    Plesk = 1,
    /// <summary>Dùng bởi test/diagnostics khi không có máy chủ thật để dò.</summary>
    Manual = 2
}

/// <summary>
/// Tầng đọc/ghi DUY NHẤT giữa code của agent và Web Host thật. Tất cả code khác (quét, gia hạn,
/// cấp lại...) chỉ biết interface này, không biết đang chạy IIS trần hay Plesk hay Nginx/Apache thuần.
/// Để thêm Web Host mới (Nginx, Apache, DirectAdmin...) cho người mua về tự cắm: chỉ cần viết một class
/// mới implement <see cref="IWebHostManager"/> và thêm vào danh sách Web Host của <see cref="Engine.AgentEngine"/> — không cần
/// đụng đến code nghiệp vụ ở trên.
/// </summary>
public interface IWebHostManager
{
    /// <summary>
    /// IisManager returns HostSource.Iis here and tags every listed site with the same value.
    /// </summary>
    HostSource Source { get; }
    /// <summary>Có đúng loại hosting này đang chạy trên máy hiện tại không (ví dụ có xcopy.exe/csadmin.dll của Plesk).</summary>
    bool IsAvailable { get; }
    /// <summary>
    /// IisManager returns an empty or partial list instead of throwing when IIS cannot be read.
    /// </summary>
    List<WebSiteInfo> ListSites();
    /// <summary>Thư mục ghi file xác thực DCV cho một domain (use_filevalue — ghi trước khi thanh toán).</summary>
    string? ResolveWebRoot(string domain);
    /// <summary>Nhập đủ và bind cert theo đúng loại Web Host; chỉ Plesk mới bridge Nginx/Apache.</summary>
    InstallResult InstallCertificate(string domain, CertInstallRequest request);
}
