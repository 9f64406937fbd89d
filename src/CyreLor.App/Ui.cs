using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CyreLor.App;

/// <summary>Tiện ích dựng giao diện, giữ nhỏ gọn cho WinForms thuần.</summary>
public static class Ui
{
    /// <summary>
    /// Biểu tượng của chính ứng dụng (nhúng trong .exe qua ApplicationIcon). Trả về null khi không
    /// chạy từ tệp .exe đã phát hành — khi đó WinForms tự dùng biểu tượng mặc định, không lỗi.
    /// </summary>
    public static Icon? BieuTuong()
    {
        // The result is cached after the first call, including null. A failed extraction is never
        // retried.
        if (_daLayBieuTuong) return _bieuTuong;
        _daLayBieuTuong = true;
        try
        {
            string? exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                _bieuTuong = Icon.ExtractAssociatedIcon(exe);
        }
        catch
        {
            _bieuTuong = null;
        }
        return _bieuTuong;
    }

    private static Icon? _bieuTuong;
    private static bool _daLayBieuTuong;

    /// <summary>
    /// Phông giao diện từ cấu hình, mặc định 9pt.
    /// Lưu ý AutoScaleMode.Font sẽ đọc lại this.Font vào lần hiển thị đầu tiên và nhân lại theo
    /// độ phân giải, nên mọi form dùng <see cref="Em"/> thay vì pixel tuyệt đối.
    /// </summary>
    public static Font BaseFont(float size = 9f) =>
        new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, size, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Một đơn vị độ cao = chiều cao font hiện tại của form (tự mang theo DPI và phông chữ người dùng).</summary>
    public static int Em(this Control c, float times = 1f) => (int)Math.Round(c.Font.Height * times);

    /// <summary>
    /// primary, accent and kieuDo all have the same effect here: a bold font.
    /// </summary>
    public static Button MakeButton(string text, EventHandler onClick, bool primary = false, bool accent = false, bool kieuDo = false)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 4, 8, 4),
            Margin = new Padding(3),
            UseVisualStyleBackColor = true,
            FlatStyle = FlatStyle.System,
            UseMnemonic = false            // dấu & trong nhãn giữ nguyên, không bị nhận là phím tắt
        };
        if (primary || accent || kieuDo) b.Font = new Font(b.Font, System.Drawing.FontStyle.Bold);
        SuaKichThuocToiThieu(b);
        // The minimum size is recomputed whenever the font changes, so it keeps tracking font
        // height after DPI scaling or an inherited font change.
        b.FontChanged += (_, _) => SuaKichThuocToiThieu(b);
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// Kích thước tối thiểu của nút, tính theo chiều cao font hiện tại.
    /// </summary>
    private static void SuaKichThuocToiThieu(Button b)
    {
        // For example, Font.Height 15 gives 81 × 31 (15 × 5.4 = 81, and 15 × 2.1 = 31.5 truncated
        // to 31).
        b.MinimumSize = new Size((int)(b.Font.Height * 5.4), (int)(b.Font.Height * 2.1));
    }

    public static Label MakeLabel(string text, bool bold = false, bool dim = false, bool gray = false, bool muted = false, bool italic = false, bool wrap = false)
    {
        var l = new Label
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(3, 6, 3, 3),
            TextAlign = ContentAlignment.MiddleLeft
        };
        if (bold || italic) l.Font = new Font(l.Font, (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular));
        if (dim || gray || muted) l.ForeColor = SystemColors.GrayText;
        // At Font.Height 15, text wraps at 600px.
        if (wrap) l.MaximumSize = new Size(l.Font.Height * 40, 0);   // chữ dài xuống dòng
        return l;
    }

    public static TextBox MakeText(string value = "", bool password = false, int widthEm = 24, int height = 0, bool multiline = false, int rows = 0)
    {
        var t = new TextBox
        {
            Text = value,
            UseSystemPasswordChar = password,
            Multiline = multiline,
            Margin = new Padding(3),
            Anchor = AnchorStyles.Left | AnchorStyles.Right
        };
        // Chiều rộng tính theo chiều cao font (height/rows ở nơi gọi cũng là độ rộng tính bằng em).
        if (height > 0) widthEm = height;
        // rows takes precedence over height, and height over widthEm. Whichever wins is a width in
        // em, not a row count.
        if (rows > 0) widthEm = rows;
        // For example, Font.Height 15 with widthEm 24 gives (int)(15 × 24 × 0.62) = 223px.
        t.Width = (int)(t.Font.Height * widthEm * 0.62);
        return t;
    }

    /// <summary>
    /// Lưới nhãn-giá trị với padding 6; các cột co theo nội dung, cột cuối giãn hết phần còn lại.
    /// </summary>
    public static TableLayoutPanel MakeGrid(int columns)
    {
        var tlp = new TableLayoutPanel
        {
            ColumnCount = columns,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            Padding = new Padding(6)
        };
        // Only the last column is Percent 100 and takes the leftover width. For the AutoSize
        // columns the 100 has no effect.
        for (int i = 0; i < columns; i++)
            tlp.ColumnStyles.Add(new ColumnStyle(i == columns - 1 ? SizeType.Percent : SizeType.AutoSize, 100));
        return tlp;
    }

    public static FlowLayoutPanel MakeRow(params Control[] controls)
    {
        var f = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new Padding(0)
        };
        f.Controls.AddRange(controls);
        return f;
    }

    /// <summary>Chú giải màu trạng thái đơn hàng.</summary>
    public static readonly (string Nhan, string TrangThai)[] ChuThichMau =
    {
        ("Đang hoạt động", "active"), ("Đang xử lý", "processing"), ("Mới", "new"),
        ("Hết hạn", "expired"), ("Đã hủy", "cancelled")
    };

    /// <summary>
    /// A null status is treated as empty and matching ignores case. Unknown values get the plain
    /// window colour.
    /// </summary>
    public static Color MauTrangthai(string status) => (status ?? "").ToLowerInvariant() switch
    {
        "active" or "issued" => Color.FromArgb(211, 240, 213),
        "processing" or "pending" => Color.FromArgb(255, 236, 186),
        "incomplete" or "new" => Color.FromArgb(211, 228, 250),
        "expired" => Color.FromArgb(255, 210, 210),
        "rejected" or "refunded" or "cancelled" => Color.FromArgb(226, 226, 226),
        _ => SystemColors.Window
    };

    public static void Info(string message, string? title = null) =>
        MessageBox.Show(message, title ?? Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    public static void Warn(string message, string? title = null) =>
        MessageBox.Show(message, title ?? Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    public static bool Confirm(string message, string? title = null) =>
        MessageBox.Show(message, title ?? Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    public static void CopyToClipboard(string text)
    {
        // A clipboard failure is shown as a warning instead of propagating to the caller.
        try { Clipboard.SetText(text); }
        catch (Exception ex) { Warn("Không chép được: " + ex.Message); }
    }

    /// <summary>Mở tệp/thư mục bằng ứng dụng liên kết của hệ điều hành.</summary>
    public static void Open(string path)
    {
        // UseShellExecute must be true for a file or folder path to open in its associated
        // application. Without it, Process.Start tries to run the path as an executable.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Warn($"Không mở được {path}: {ex.Message}"); }
    }
}
