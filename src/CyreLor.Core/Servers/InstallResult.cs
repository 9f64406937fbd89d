/*
 * Carries a certificate install's inputs, namely thumbprint, PFX path and password, PEM strings
 * and domains, and its result: success, message and sites.
 */
namespace CyreLor.Core.Servers;

public sealed record InstallResult(bool Success, string Message, List<string> Sites);

public sealed class CertInstallRequest
{
    public string Thumbprint { get; init; } = "";
    public string PfxPath { get; init; } = "";
    public string PfxPassword { get; init; } = "";
    public string CrtPem { get; init; } = "";
    public string CaPem { get; init; } = "";
    public string KeyPem { get; init; } = "";
    public List<string> Domains { get; init; } = [];
    public string FriendlyName { get; init; } = "";
}
