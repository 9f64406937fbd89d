/*
 * Describes one web site as a host manager reports it: its name, source, web root, host names and
 * certificate state, with Running defaulting to true.
 */
namespace CyreLor.Core.Servers;

public sealed class WebSiteInfo
{
    public string Name { get; init; } = "";
    public HostSource Source { get; init; }
    public string PhysicalPath { get; init; } = "";
    public List<string> Hosts { get; init; } = new List<string>();
    public bool HasHttps { get; init; }
    public string CertThumbprint { get; init; } = "";
    public DateTime? CertNotAfter { get; init; }
    public bool Running { get; init; } = true;

    public override string ToString() => $"{Name} [{Source}] {string.Join(", ", Hosts)}";
}
