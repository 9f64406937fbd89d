namespace CyreLor.Core.Servers;

/// <summary>
/// None is 0, so an unset value reads as the port being free.
/// </summary>
public enum PortOwnerKind
{
    /// <summary>Port đang trống.</summary>
    None = 0,
    /// <summary>IIS/HttpListener — gắn cert trực tiếp bằng netsh http.sys được.</summary>
    HttpSys = 1,
    Apache = 2,
    Nginx = 3,
    /// <summary>Phát hiện được có dịch vụ đang nhận cổng nhưng không nhận ra là gì.</summary>
    Other = 4
}
