using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CyreLor.Core;

namespace CyreLor.App;

/// <summary>
/// Một mốc trên dòng thời gian của đơn: qua rồi (xanh), hiện tại (vàng),
/// sắp tới (xám), hoặc cần khách bổ sung (đỏ).
/// </summary>
public sealed class MocThoiGian
{
    public DateTime? Luc { get; init; }
    /// <summary>0 = sắp tới, 1 = hiện tại, 2 = đã qua, 3 = cần bổ sung.</summary>
    public int Loai { get; init; }
    public string TieuDe { get; init; } = "";
    public string MoTa { get; init; } = "";
    public List<(string Nhan, Action Lam)> ThaoTac { get; init; } = new();
}

/// <summary>
/// Dòng thời gian dọc của một đơn. Các mốc được xếp theo chiều dọc, đường
/// thời gian bên trái và các nút thao tác nằm ngay trong từng khối mốc —
/// dễ gắn thao tác vào đúng tình trạng hơn một bảng nhiều cột.
/// </summary>
public sealed class DongThoiGian : Panel
{
    private readonly FlowLayoutPanel _khung;
    private Font? _chuDam;   // dùng chung cho tiêu đề mọi thẻ: không tạo font mới mỗi lần vẽ lại

    public DongThoiGian()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = SystemColors.Window;
        Padding = new Padding(10, 8, 10, 10);

        _khung = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new Padding(0),
        };
        Controls.Add(_khung);
        Resize += (_, _) => DatBeNgang();
        Disposed += (_, _) => _chuDam?.Dispose();
    }

    public void Dat(IEnumerable<MocThoiGian> moc)
    {
        _khung.SuspendLayout();
        // Controls.Clear only detaches the old cards, so each one is disposed first along with its
        // labels and buttons.
        foreach (var c in _khung.Controls.Cast<Control>().ToArray()) c.Dispose();
        _khung.Controls.Clear();
        foreach (var m in moc)
            _khung.Controls.Add(TaoThe(m));
        // Widths and heights are set while layout is still suspended, so the new cards are laid
        // out once, already at their final size.
        DatBeNgang();
        _khung.ResumeLayout();
    }

    private void DatBeNgang()
    {
        // The vertical scrollbar's width is always reserved, so cards don't overflow sideways when
        // it appears. The width never drops below 200.
        int rong = ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        if (rong < 200) rong = 200;
        foreach (Control c in _khung.Controls)
        {
            c.Width = rong;
            if (c is Panel the) CapNhatChieuCao(the, rong);
        }
    }

    private static Color MauVach(int loai) => loai switch
    {
        2 => Color.FromArgb(56, 142, 60),    // đã qua — xanh lá
        1 => Color.FromArgb(230, 145, 20),   // hiện tại — cam
        3 => Color.FromArgb(198, 40, 40),    // cần bổ sung — đỏ
        _ => Color.FromArgb(180, 180, 180),  // sắp tới — xám
    };

    private Panel TaoThe(MocThoiGian m)
    {
        var the = new Panel { Margin = new Padding(0, 0, 0, 8), BackColor = SystemColors.Window };

        // Đường thời gian: một dải mảnh bên trái, màu theo tình trạng.
        var trangThai = new Panel
        {
            Dock = DockStyle.Left,
            Width = 4,
            BackColor = MauVach(m.Loai),
        };

        var noi = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 6, 6, 6),
            BackColor = m.Loai is 1 or 3 ? Color.FromArgb(252, 252, 248) : SystemColors.Window,
        };

        var tieu = new Label
        {
            Text = m.TieuDe,
            AutoSize = true,
            Font = m.Loai is 1 or 3 ? _chuDam ??= new Font(Font, FontStyle.Bold) : Font,
            Location = new Point(10, 4),
        };
        var moTaGio = new Label
        {
            Text = m.Luc?.ToString("dd/MM/yyyy HH:mm") ?? "",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(10, 4 + Font.Height + 2),
        };
        var moTa = new Label
        {
            Text = m.MoTa,
            AutoSize = false,
            ForeColor = SystemColors.ControlText,
            Location = new Point(10, 4 + (Font.Height + 2) * 2),
            Height = Font.Height,
        };
        noi.Controls.Add(tieu);
        noi.Controls.Add(moTaGio);
        noi.Controls.Add(moTa);

        if (m.ThaoTac.Count > 0)
        {
            var nhom = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                Location = new Point(6, 0),
                Margin = new Padding(0),
            };
            foreach (var (nhan, lam) in m.ThaoTac)
            {
                nhom.Controls.Add(Ui.MakeButton(
                    nhan, (_, _) => lam(), kieuDo: false));
            }
            nhom.Tag = "thaotac";
            noi.Controls.Add(nhom);
        }

        // noi must be added before trangThai. WinForms docks the last-added control first, so the
        // 4px strip takes the left edge and noi fills the rest. CapNhatChieuCao also expects noi
        // at Controls[0].
        the.Controls.Add(noi);
        the.Controls.Add(trangThai);
        the.Tag = m;
        return the;
    }

    /// <summary>
    /// Finds the labels by how TaoThe set them up, not by reference: title at Y == 4, date label in
    /// GrayText, description as the only label with AutoSize off. Changing those properties in
    /// TaoThe breaks this lookup.
    /// </summary>
    private void CapNhatChieuCao(Panel the, int rong)
    {
        if (the.Controls.Count < 2 || the.Controls[0] is not Panel noi) return;
        // 4 is the width of the trangThai strip.
        int rongNoi = rong - 4 /*dải trạng thái*/;
        int rongChu = rongNoi - noi.Padding.Horizontal - 10 /*lề trái mấy dòng chữ*/;
        if (rongChu < 100) rongChu = 100;

        Label? nhanNgoai = null;
        FlowLayoutPanel? nhom = null;
        int y = 4;
        foreach (Control c in noi.Controls)
        {
            // Only the title label starts at Y == 4. The date label starts lower and is only ever
            // moved further down, so it never matches here.
            if (c is Label l && l.Location.Y == 4)
            {
                l.MaximumSize = new Size(rongChu, 0);
                y = l.Bottom + 2;
            }
        }
        // Nhãn giờ đặt ở dòng 2, rồi dòng mô tả.
        foreach (Control c in noi.Controls)
        {
            if (c is Label l2 && l2.ForeColor == SystemColors.GrayText && l2.Location.Y > 4)
            {
                l2.Location = new Point(10, y);
                y = l2.Bottom + 2;
                continue;
            }
            if (c is Label l3 && !l3.AutoSize) { nhanNgoai = l3; continue; }
            if (c is FlowLayoutPanel fl) { nhom = fl; continue; }
        }
        if (nhanNgoai is not null)
        {
            nhanNgoai.Location = new Point(10, y);
            nhanNgoai.Width = rongChu;
            var s = TextRenderer.MeasureText(
                string.IsNullOrEmpty(nhanNgoai.Text) ? " " : nhanNgoai.Text,
                nhanNgoai.Font, new Size(rongChu, int.MaxValue), TextFormatFlags.WordBreak);
            // An empty description collapses to height 0 with no gap after it. A single space is
            // measured so MeasureText never gets an empty string.
            nhanNgoai.Height = string.IsNullOrEmpty(nhanNgoai.Text) ? 0 : s.Height + 2;
            y = nhanNgoai.Bottom + (string.IsNullOrEmpty(nhanNgoai.Text) ? 0 : 4);
        }
        if (nhom is not null)
        {
            nhom.Location = new Point(6, y);
            y = nhom.Bottom + 2;
        }
        // Card height is the bottom of the last row, plus noi's bottom padding, plus 4.
        the.Height = y + noi.Padding.Bottom + 4;
    }
}
