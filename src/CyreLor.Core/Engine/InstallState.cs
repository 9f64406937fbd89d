namespace CyreLor.Core.Engine;

public enum InstallState
{
    /// <summary>
    /// Default value, held until the check on this machine has set the real state.
    /// </summary>
    Unknown,
    /// <summary>Domain này không nằm trên máy này.</summary>
    NotOnThisServer,
    Missing,
    /// <summary>Đã cài cert nhưng không phải cert hiện tại.</summary>
    Outdated,
    /// <summary>Thumbprint khớp cert giữ private key cục bộ.</summary>
    Installed,
    /// <summary>Lần cài gần nhất không thành công.</summary>
    Failed
}
