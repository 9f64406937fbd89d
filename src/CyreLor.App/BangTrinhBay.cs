using System.Windows.Forms;

namespace CyreLor.App;

/// <summary>
/// Bảng hai cột (nhãn | giá trị) đổ dọc, cuộn được; giá trị là TextBox chỉ đọc không viền.
/// </summary>
public sealed class BangTrinhBay : Panel
{
    private readonly TableLayoutPanel _bang;
    private readonly int _rongNhan;
    // Icon chuẩn Win11 — mã PUA trong Segoe Fluent Icons / Segoe MDL2 Assets. Thiếu font thì dùng ký tự Unicode thường.
    private const string IconChep = "\uE8C8";
    private const string IconXong = "\uE73E";
    private const string IconChepDuPhong = "⧉";
    private const string IconXongDuPhong = "✓";
    private static Font? _fontIcon;
    private static bool _daTimFont;
    /// <summary>
    /// The font lookup runs once per process because the flag is set before the loop. When neither
    /// font loads, _fontIcon stays null and the default font is returned.
    /// </summary>
    private static Font FontIcon()
    {
        if (!_daTimFont)
        {
            _daTimFont = true;
            foreach (var ten in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                try
                {
                    var f = new Font(ten, 9f);
                    // Font substitutes another family for an unknown name instead of throwing.
                    // Comparing Name is what shows the icon font is really installed; a
                    // substituted font is disposed.
                    if (f.Name == ten) { _fontIcon = f; break; }
                    f.Dispose();
                }
                catch { }
        }
        return _fontIcon ?? SystemFonts.DefaultFont;
    }

    /// <summary>
    /// hinhRieng is the pixel width kept free on the right of the text: the copy button width plus
    /// a 6 px gap, or 0 for a plain row. icon is the wrapping panel, not the button.
    /// </summary>
    private readonly List<(TextBox chu, string noiDung, Control? icon, int hinhRieng)> _oChu = new();
    // Khối tự xử (panel vẽ, trình soạn thảo): Resize tính lại Width riêng cho từng khối.
    private readonly List<Control> _khoi = new();
    private readonly ToolTip _chuGiai = new() { InitialDelay = 400, ReshowDelay = 100 };

    public BangTrinhBay(int rongNhan)
    {
        _rongNhan = rongNhan;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = SystemColors.Window;
        Padding = new Padding(10, 6, 10, 10);
        _bang = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            Margin = new Padding(0),
        };
        _bang.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rongNhan));
        // The 100 px width is only a starting value. DatBeNgang overwrites it on every Resize and
        // in KetThuc.
        _bang.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        Controls.Add(_bang);
        Resize += (_, _) => DatBeNgang();
    }

    /// <summary>Bỏ mọi cặp và mọi khối đã thêm.</summary>
    public void XoaHet()
    {
        // The lists are cleared so that DatBeNgang never resizes disposed controls.
        _oChu.Clear();
        _khoi.Clear();
        _bang.SuspendLayout();
        // The children are copied to a list first. Disposing a control removes it from its
        // parent's Controls collection, which would change the collection during enumeration.
        foreach (var ct in _bang.Controls.Cast<Control>().ToList())
            ct.Dispose();
        _bang.Controls.Clear();
        _bang.RowStyles.Clear();
        _bang.RowCount = 0;
        _bang.ResumeLayout();
    }

    public void BatDau() => _bang.SuspendLayout();
    public void KetThuc()
    {
        // Widths and heights must be computed for the new rows before layout resumes.
        DatBeNgang();
        _bang.ResumeLayout();
    }

    /// <summary>Tiêu đề nhóm — hàng chiếm hết hai cột.</summary>
    public void Nhom(string ten)
    {
        var l = new Label
        {
            Text = ten,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, _bang.Controls.Count == 0 ? 2 : 14, 0, 4),
        };
        _bang.Controls.Add(l);
        _bang.SetColumnSpan(l, 2);
    }

    /// <summary>
    /// Control có chiều cao riêng (panel vẽ, trình soạn thảo) — chiếm cả hai cột, xếp dọc theo thứ tự bảng.
    /// </summary>
    public void Khoi(Control c, int cao)
    {
        c.Height = cao;
        c.Margin = new Padding(0, 6, 0, 6);
        c.Dock = DockStyle.Top;
        _bang.Controls.Add(c);
        _bang.SetColumnSpan(c, 2);
        _khoi.Add(c);
    }

    /// <summary>Nhãn + giá trị chỉ đọc.</summary>
    public void Dong(string nhan, string giatri, Color? nen = null, bool dam = false, bool noi = false)
    {
        var l = new Label
        {
            Text = nhan,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 4, 8, 2),
            MaximumSize = new Size(_rongNhan - 8, 0),
        };
        var t = new TextBox
        {
            Text = (giatri ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            BorderStyle = BorderStyle.None,
            BackColor = nen ?? SystemColors.Window,
            Margin = new Padding(0, 4, 0, 2),
        };
        if (dam || noi) t.Font = new Font(t.Font, FontStyle.Bold);   // noi: giá trị nổi bật
        _bang.Controls.Add(l);
        _bang.Controls.Add(t);
        _oChu.Add((t, t.Text, null, 0));
    }

    /// <summary>
    /// Nhãn + giá trị chỉ đọc, kèm nút chép bên phải.
    /// </summary>
    /// <param name="chepGi">Phần được chép — mặc định là giatri.</param>
    public void DongChep(string nhan, string giatri, bool dam = false, string? chepGi = null)
    {
        var l = new Label
        {
            Text = nhan,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 4, 8, 2),
            MaximumSize = new Size(_rongNhan - 8, 0),
        };
        var norm = (giatri ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        var t = new TextBox
        {
            Text = norm,
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            ScrollBars = ScrollBars.None,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Window,
            Location = new Point(0, 0),
        };
        if (dam) t.Font = new Font(t.Font, FontStyle.Bold);

        // This is true only when a real icon font was found. When the lookup falls back to the
        // default font, _fontIcon is null and the comparison is false.
        var coIcon = ReferenceEquals(FontIcon(), _fontIcon);
        var sz = Font.Height + 10;
        var nut = new Button
        {
            Text = coIcon ? IconChep : IconChepDuPhong,
            Font = coIcon ? FontIcon() : Font,
            AutoSize = false,
            Width = sz,
            Height = sz,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            UseVisualStyleBackColor = true,
            Margin = new Padding(0),
        };
        _chuGiai.SetToolTip(nut, "Chép");
        var chep = chepGi ?? giatri ?? "";
        nut.Click += (_, _) =>
        {
            // Clipboard.SetText throws for an empty string and when another process holds the
            // clipboard. Either case shows the warning and leaves the icon unchanged.
            try { Clipboard.SetText(chep); }
            catch (Exception e) { Ui.Warn("Không chép được vào clipboard: " + e.Message + "\n\nBôi đen nội dung rồi bấm Ctrl+C.", null); return; }

            nut.Text = coIcon ? IconXong : IconXongDuPhong;
            nut.ForeColor = Color.FromArgb(0, 128, 0);
            _chuGiai.SetToolTip(nut, "Đã chép");
            // Each click gets its own timer, which stops and disposes itself after one tick.
            var t = new System.Windows.Forms.Timer { Interval = 1200 };
            t.Tick += (_, _) =>
            {
                nut.Text = coIcon ? IconChep : IconChepDuPhong;
                nut.ForeColor = SystemColors.ControlText;
                _chuGiai.SetToolTip(nut, "Chép");
                t.Stop();
                t.Dispose();
            };
            t.Start();
        };

        // Vỏ chứa TextBox và nút chép; DatBeNgang đặt lại kích thước và vị trí nút.
        var vo = new Panel { Margin = new Padding(0, 4, 0, 2), BackColor = SystemColors.Window };
        vo.Controls.Add(t);
        vo.Controls.Add(nut);

        _bang.Controls.Add(l);
        _bang.Controls.Add(vo);
        _oChu.Add((t, t.Text, vo, nut.Width + 6));
        // Tag holds the button so that DatBeNgang can move it.
        vo.Tag = nut;
    }

    /// <summary>Tính lại bề ngang cột giá trị, các khối và chiều cao từng ô chữ theo nội dung.</summary>
    private void DatBeNgang()
    {
        var p = Padding;
        // Example: client width 600, padding 20, label column 160 and a 17 px scrollbar give 403.
        // The result never drops below 80.
        var vach = Math.Max(80, ClientSize.Width - p.Horizontal - _rongNhan
            - (PreferredSize.Height > ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0));
        _bang.ColumnStyles[1].Width = vach;
        // A block spans both columns, so its width is the label column plus the value column.
        foreach (var k in _khoi) k.Width = _rongNhan + vach;
        foreach (var (t, noidung, icon, hinhRieng) in _oChu)
        {
            var rong = vach - hinhRieng;
            if (rong < 60) rong = 60;
            t.Width = rong;
            // An empty value is measured as a space so the row still gets one line of height. The
            // measuring width is 4 px narrower than the box.
            var de = TextRenderer.MeasureText(noidung.Length == 0 ? " " : noidung, t.Font, new Size(rong - 4, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            t.Height = Math.Max(t.Font.Height, de.Height) + 2;
            if (icon is not null)
            {
                icon.Width = vach;
                // The panel is at least as tall as the button so the button is not clipped on a
                // one-line value.
                icon.Height = Math.Max(t.Height, (icon.Tag as Button)?.Height ?? 0);
                if (icon.Tag is Button bd)
                    bd.Location = new Point(rong + 6, 0);
            }
        }
    }
}
