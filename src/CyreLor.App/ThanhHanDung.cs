/*
 * Panel that draws a certificate order's term as a horizontal timeline. DatDuLieu stores the
 * issuances and planned dates in sorted order, works out the term bounds, builds the one-line
 * summary and requests a repaint. OnPaint then maps each date to an x position with ViTri and
 * draws, in order: the axis, the elapsed part, the issuance blocks with numbers, dotted planned
 * markers, the red today marker, the end dates and the summary. Until DatDuLieu has run, both
 * bounds are default, so painting only clears the background.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreLor.App;

/// <summary>
/// Thanh kỳ hạn cụm chứng chỉ: một đường trục suốt kỳ hạn, các ô màu biểu thị từng lần cấp,
/// vạch xám chấm là lần dự kiến, vạch đỏ dọc tại hôm nay.
/// </summary>
public sealed class ThanhHanDung : Panel
{
    /// <summary>
    /// Both bounds start as default(DateTime), which trips the _ketThuc &lt;= _batDau guard in
    /// OnPaint until data is set.
    /// </summary>
    private DateTime _batDau;
    private DateTime _ketThuc;
    /// <summary>
    /// One entry per issuance: its start, its end, and whether it is the one currently in use.
    /// </summary>
    private readonly List<(DateTime Tu, DateTime Den, bool DangDung)> _lanCap = new();
    private readonly List<DateTime> _duKien = new();
    private string _tomTat = "";

    public ThanhHanDung()
    {
        // Double buffering keeps the many drawing calls in OnPaint from flickering on resize.
        DoubleBuffered = true;
        BackColor = SystemColors.Window;
    }

    public void DatDuLieu(DateTime? batDau, DateTime? ketThuc,
        IEnumerable<(DateTime Tu, DateTime Den, bool DangDung)> lanCap, IEnumerable<DateTime> duKien)
    {
        _lanCap.Clear();
        _lanCap.AddRange(lanCap.OrderBy(x => x.Tu));
        _duKien.Clear();
        _duKien.AddRange(duKien.OrderBy(x => x));

        // Fallbacks: the given date, else the first issuance start (the list is sorted by Tu),
        // else today. The end falls back to the end of the last-started issuance, else one year
        // from today.
        _batDau = batDau ?? (_lanCap.Count > 0 ? _lanCap[0].Tu : DateTime.Today);
        _ketThuc = ketThuc ?? (_lanCap.Count > 0 ? _lanCap[^1].Den : DateTime.Today.AddYears(1));
        // Forces a positive span; if start and end fall on the same day, the end moves one day
        // later.
        if (_ketThuc <= _batDau) _ketThuc = _batDau.AddDays(1);

        // Whole days from today to the end date; an end 10 days ago gives -10, which shows "kỳ hạn
        // đã hết".
        int conLai = (int)Math.Floor((_ketThuc.Date - DateTime.Today).TotalDays);
        int soLan = _lanCap.Count;
        // FindIndex returns -1 when no entry is in use, giving 0 and omitting that part. Otherwise
        // this is the 1-based position in sorted order, matching the numbers drawn above the
        // blocks.
        int dangDung = _lanCap.FindIndex(x => x.DangDung) + 1;
        _tomTat = $"Kỳ hạn đơn {_batDau:dd/MM/yyyy} → {_ketThuc:dd/MM/yyyy} · " +
            $"đã cấp {soLan} lần" +
            (dangDung > 0 ? $", đang dùng lần {dangDung}" : "") +
            (_duKien.Count > 0 ? $", còn {_duKien.Count} lần dự kiến" : "") +
            (conLai < 0 ? " · kỳ hạn đã hết" : $" · còn {conLai} ngày");
        Invalidate();
    }

    /// <summary>
    /// Linear map from date to x. t is clamped to 0..1, so dates outside the term pin to the edges.
    /// With a 100-day term, a date 25 days in, x0 6 and width 200, the result is 6 + 0.25 * 200 =
    /// 56.
    /// </summary>
    private float ViTri(DateTime d, float x0, float rong)
    {
        double goc = (_ketThuc - _batDau).TotalDays;
        if (goc <= 0) return x0;
        double t = (d - _batDau).TotalDays / goc;
        return x0 + (float)Math.Clamp(t, 0, 1) * rong;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        if (_ketThuc <= _batDau) return;

        // All vertical offsets are multiples of the font height, so the drawing scales with font
        // size and DPI.
        int em = Font.Height;
        float x0 = 6, rong = Width - 12;
        float y = em * 1.6f, cao = em * 0.85f;

        // Trục nền: toàn kỳ hạn.
        using (var bn = new SolidBrush(Color.FromArgb(232, 232, 232)))
            g.FillRectangle(bn, x0, y, rong, cao);

        // Phần đã qua của kỳ hạn (tới hôm nay).
        float homNayX = ViTri(DateTime.Today, x0, rong);
        using (var bq = new SolidBrush(Color.FromArgb(214, 232, 214)))
            g.FillRectangle(bq, x0, y, Math.Max(0, homNayX - x0), cao);

        for (int i = 0; i < _lanCap.Count; i++)
        {
            var (tu, den, dangDung) = _lanCap[i];
            float x = ViTri(tu, x0, rong), xDen = ViTri(den, x0, rong);
            // The issuance in use is drawn full height in dark green; others are half height,
            // centred by a quarter-height offset. A minimum width of 2 px keeps very short
            // issuances visible.
            using (var bm = new SolidBrush(dangDung ? Color.FromArgb(56, 142, 60) : Color.FromArgb(158, 190, 158)))
                g.FillRectangle(bm, x, y + (dangDung ? 0 : cao * 0.25f), Math.Max(2, xDen - x), dangDung ? cao : cao * 0.5f);

            using var vach = new Pen(Color.FromArgb(70, 70, 70), 1);
            g.DrawLine(vach, x, y - em * 0.35f, x, y + cao + em * 0.2f);
            using var chuSo = new SolidBrush(SystemColors.ControlText);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            // The 1-based number is centred on the issuance's start tick.
            g.DrawString((i + 1).ToString(), Font, chuSo, x, y - em * 1.35f, sf);
        }

        // Lần dự kiến: vạch xám chấm chấm trên trục, không tô màu.
        foreach (var du in _duKien)
        {
            // Planned dates beyond the term are pinned to an edge by ViTri.
            float x = ViTri(du, x0, rong);
            using var p = new Pen(Color.FromArgb(170, 170, 170), 1) { DashStyle = DashStyle.Dot };
            g.DrawLine(p, x, y - em * 0.2f, x, y + cao + em * 0.2f);
        }

        // Hôm nay.
        using (var pen = new Pen(Color.FromArgb(198, 40, 40), 2))
            g.DrawLine(pen, homNayX, y - em * 0.6f, homNayX, y + cao + em * 0.5f);
        // The label is kept at least 2 em from each edge. The inner Max keeps the upper bound no
        // smaller than the lower on a narrow panel, where Math.Clamp would otherwise throw.
        using (var bt = new SolidBrush(Color.FromArgb(198, 40, 40)))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center })
            g.DrawString("hôm nay", Font, bt, Math.Clamp(homNayX, x0 + em * 2, Math.Max(x0 + em * 2, x0 + rong - em * 2)),
                y + cao + em * 0.5f, sf);

        using (var bc = new SolidBrush(SystemColors.GrayText))
        {
            g.DrawString(_batDau.ToString("dd/MM/yyyy"), Font, bc, x0, y + cao + em * 0.5f);
            using var sf = new StringFormat { Alignment = StringAlignment.Far };
            // Far alignment at x0 + rong right-aligns the end date against the right edge.
            g.DrawString(_ketThuc.ToString("dd/MM/yyyy"), Font, bc, x0 + rong, y + cao + em * 0.5f, sf);
        }
        // The summary built in DatDuLieu sits on the top line, above the issuance numbers.
        using (var bt = new SolidBrush(SystemColors.ControlText))
            g.DrawString(_tomTat, Font, bt, x0, 0);
    }
}
