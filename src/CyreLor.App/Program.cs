/*
 * Starts the GUI. It reads launch flags into static properties that other forms can check, and
 * allows only one copy by way of a named global mutex. It then creates the app folders, logs the
 * start and installs error handlers that log and show exceptions. Finally it runs `MainForm`,
 * holding the mutex until `Main` returns.
 */
using System.Diagnostics;
using CyreLor.Core;
using CyreLor.Core.Config;

namespace CyreLor.App;

internal static class Program
{
    public static readonly string Title = "SeldaDex Agent — Quản lý SSL";

    /// <summary>Mã cần mở chi tiết ngay khi khởi động (tham số --chitiet / --detail).</summary>
    public static string? MoChiTiet { get; private set; }

    /// <summary>Mở thẳng trang mua hàng (tham số --mua).</summary>
    public static bool MoMua { get; private set; }
    /// <summary>Mở thẳng tab Cài đặt (tham số --caidat).</summary>
    public static bool MoCaiDat { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // The id is taken from the argument after the flag. If the flag is the last argument,
        // `MoChiTiet` stays null.
        var i = Array.FindIndex(args, a => a.Equals("--chitiet", StringComparison.OrdinalIgnoreCase)
                                         || a.Equals("--detail", StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && args.Length > i + 1) MoChiTiet = args[i + 1];
        MoMua = args.Any(a => a.Equals("--mua", StringComparison.OrdinalIgnoreCase));
        MoCaiDat = args.Any(a => a.Equals("--caidat", StringComparison.OrdinalIgnoreCase));

        // `chiMot` is false when the named mutex already exists. The "Global\" prefix makes the
        // name span user sessions, and `using` keeps the mutex alive until `Run` returns.
        using var mutex = new Mutex(true, @"Global\CyreLor.Gui", out bool chiMot);
        if (!chiMot)
        {
            MessageBox.Show("SeldaDex Agent đang chạy rồi (xem biểu tượng trên thanh tác vụ).", Title,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        AppPaths.EnsureDirectories();
        AppLog.Info("Mở giao diện quản lý.", "gui");

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // `ThreadException` handles exceptions on the UI thread. `UnhandledException` handles the
        // rest, and a non-`Exception` object arrives as null, which `ShowError` ignores.
        Application.ThreadException += (_, e) => ShowError(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowError(e.ExceptionObject as Exception);

        Application.Run(new MainForm());
    }

    private static void ShowError(Exception? ex)
    {
        if (ex is null) return;
        AppLog.Error("Lỗi giao diện", ex, "gui");
        MessageBox.Show(ex.Message + "\n\nChi tiết đã ghi vào nhật ký.", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>Mở một thư mục/tệp trong ứng dụng mặc định của Windows.</summary>
    public static void OpenPath(string path)
    {
        // With `UseShellExecute`, a folder or document path opens in its associated application
        // rather than being started as an executable.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Không mở được: " + ex.Message, Title); }
    }
}
