/*
 * Entry point that prepares the app directories and hosts Worker as a Windows service, or, with
 * --console, as a plain process that also echoes log entries to the screen.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using CyreLor.Core;
using CyreLor.Service;

internal class Program
{
    private static async Task Main(string[] args)
    {
        AppPaths.EnsureDirectories();

        // Khi chạy với --console (gỡ rối), in nhật ký ra cả màn hình.
        var console = args.Any(a => a.Equals("--console", StringComparison.OrdinalIgnoreCase));
        if (console)
            AppLog.OnEntry += e => Console.WriteLine($"{e.Time:HH:mm:ss} [{e.Level}] {e.Source} {e.Message}");

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddHostedService<Worker>();
        // Console mode leaves out the Windows service integration so the process runs in the
        // foreground.
        if (!console)
            builder.Services.AddWindowsService(o => o.ServiceName = AppPaths.ServiceName);

        var host = builder.Build();
        await host.RunAsync();
    }
}
