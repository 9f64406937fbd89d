/*
 * Builds the fixed set of certificate installers from the current app settings and probes each one
 * for presence.
 */
using CyreLor.Core.Config;

namespace CyreLor.Core.Apps;

public static class AppInstallers
{
    /// <summary>
    /// Installers are yielded lazily in this order, all sharing one settings object read from
    /// cfg.Current when enumeration starts.
    /// </summary>
    public static IEnumerable<IAppCertInstaller> CreateDefault(ConfigStore cfg)
    {
        var apps = cfg.Current.Apps;
        yield return new ApacheInstaller(apps);
        yield return new NginxInstaller(apps);
        yield return new MDaemonInstaller(apps);
        yield return new FileZillaInstaller(apps);
        yield return new RemoteDesktopInstaller(apps);
        yield return new SqlServerInstaller(apps);
        yield return new CustomHookInstaller(apps);
    }

    public static List<(string Name, bool Detected, string Version, bool Enabled)> DetectAll(ConfigStore cfg)
    {
        var list = new List<(string, bool, string, bool)>();
        foreach (var app in CreateDefault(cfg))
        {
            var detected = false; var version = "";
            // An exception from Detect is swallowed, so the app is still listed as not detected,
            // with any version assigned before the throw.
            try { detected = app.Detect(out version); } catch { }
            list.Add((app.Name, detected, version, app.Enabled));
        }
        return list;
    }
}
