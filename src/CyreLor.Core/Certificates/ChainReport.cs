/*
 * Records that carry certificate-store entries and chain-check results. ShortName and IsRoot
 * derive a display name and a self-issued flag from the subject and issuer strings, and Summary
 * turns a report into one line.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using CyreLor.Core;

namespace CyreLor.Core.Certificates;

public sealed record CaEntry(
    string Subject, string Issuer, string Thumbprint, DateTime NotAfter,
    string StoreName, bool Disallowed)
{
    /// <summary>
    /// Takes the first comma part that starts with CN= (case ignored), or else the whole subject,
    /// then removes "CN=" and trims, so "CN=Root A, O=X" becomes "Root A".
    /// </summary>
    public string ShortName =>
        (Subject.Split(',').FirstOrDefault(p => p.TrimStart().StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) ?? Subject)
        .Replace("CN=", "").Trim();
    public bool IsRoot => string.Equals(Subject, Issuer, StringComparison.OrdinalIgnoreCase);
}

public sealed record ChainStep(string Subject, string Issuer, string Thumbprint, DateTime NotAfter, string Status);

public sealed record ChainReport(bool Trusted, string RootName, List<ChainStep> Steps, List<string> Problems)
{
    public string Summary => Trusted
        ? "Chuỗi hợp lệ, kết thúc ở root: " + RootName
        : "Chuỗi CHƯA hợp lệ: " + string.Join("; ", Problems);
}
