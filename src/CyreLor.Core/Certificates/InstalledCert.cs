namespace CyreLor.Core.Certificates;

/// <summary>
/// Một certificate đang có mặt ở máy.
/// </summary>
public sealed record InstalledCert(
    string Thumbprint,
    string Subject,
    DateTime NotAfter,
    string PfxPath,
    List<string> Domains);
