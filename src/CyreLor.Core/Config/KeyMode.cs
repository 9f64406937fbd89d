namespace CyreLor.Core.Config;

/// <summary>
/// Local is 0, so it is the default value of this enum.
/// </summary>
public enum KeyMode
{
    /// <summary>Sinh key + CSR trên máy này, không gửi private key đi.</summary>
    Local = 0,
    /// <summary>Luôn dùng key do cửa hàng sinh trên server (force_remotekey).</summary>
    Remote = 1,
    /// <summary>Local trước, fallback Remote nếu không bắt được định dạng CSR.</summary>
    Auto = 2
}
