namespace CyreLor.Tests;

/// <summary>Thư mục dữ liệu tạm cho mọi test (AppPaths.RootDir đọc SELDADEX_AGENT_DIR một lần khi khởi động).</summary>
internal static class TestDir
{
    public static readonly string Root = Init();

    /// <summary>
    /// Runs before any test, so the variable is set before AppPaths reads it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start() => _ = Root;

    private static string Init()
    {
        var d = Path.Combine(Path.GetTempPath(), "cyrelor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        Environment.SetEnvironmentVariable("SELDADEX_AGENT_DIR", d);
        return d;
    }

    public static string New()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
