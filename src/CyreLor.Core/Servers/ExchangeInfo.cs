namespace CyreLor.Core.Servers;

/// <summary>Exchange Server phát hiện trên máy (theo khóa đăng ký Setup).</summary>
public sealed record ExchangeInfo(bool Installed, string Version, string Edition, string InstallPath, string SnapinName)
{
    /// <summary>
    /// Returned by Detect when no Setup key is readable; Installed is false.
    /// </summary>
    public static readonly ExchangeInfo None = new(false, "", "", "", "");
}
