/*
 * Dialog for a per-certificate reissue schedule with two day counts: how many days before expiry
 * to reissue, and a fixed repeat interval. A value of 0 means the app's general setting applies.
 * The constructor clamps the incoming values into each spinner's range. After OK, the caller reads
 * DaysBefore and EveryDays.
 */
using CyreLor.Core.Config;

namespace CyreLor.App;

/// <summary>
/// Lịch cấp lại riêng cho một chứng chỉ (ghi đè cấu hình chung). 0 ngày = dùng cấu hình chung.
/// </summary>
public sealed class ReissueScheduleForm : Form
{
    /// <summary>
    /// A lead time of at most a year before expiry; the interval spinner below allows up to 3650
    /// days.
    /// </summary>
    private readonly NumericUpDown _before = new() { Minimum = 0, Maximum = 365, Increment = 1 };
    private readonly NumericUpDown _every = new() { Minimum = 0, Maximum = 3650, Increment = 1 };

    /// <summary>
    /// DecimalPlaces keeps its default of 0 and Increment is 1, so the decimal Value holds whole
    /// numbers and the cast drops nothing.
    /// </summary>
    public int DaysBefore => (int)_before.Value;
    public int EveryDays => (int)_every.Value;

    public ReissueScheduleForm(ConfigStore cfg, int daysBefore, int everyDays)
    {
        Text = "Lịch cấp lại — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        Size = new Size(Ui.Em(this, 46), Ui.Em(this, 17));
        MinimumSize = new Size(Ui.Em(this, 38), Ui.Em(this, 14));

        // NumericUpDown throws if Value is set outside Minimum..Maximum, so the stored values are
        // clamped first; 400 becomes 365 and -5 becomes 0.
        _before.Value = Math.Clamp(daysBefore, 0, 365);
        _every.Value = Math.Clamp(everyDays, 0, 3650);
        _before.Width = Ui.Em(this, 6);
        _every.Width = Ui.Em(this, 6);

        var grid = Ui.MakeGrid(2);
        grid.Controls.Add(Ui.MakeLabel("Cấp lại trước khi hết hạn (ngày):"));
        grid.Controls.Add(_before);
        grid.Controls.Add(Ui.MakeLabel("Hoặc cấp lại định kỳ mỗi (ngày):"));
        grid.Controls.Add(_every);
        // A blank cell in the label column pushes the note into the value column.
        grid.Controls.Add(Ui.MakeLabel(""));
        grid.Controls.Add(Ui.MakeLabel(
            "Để 0 = dùng cấu hình chung của app.\n" +
            "Ngày do nhà cung cấp ấn định (next_reissue_dates) luôn được ưu tiên.", false, true));

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.Add(Ui.MakeButton("Lưu", (_, _) => { DialogResult = DialogResult.OK; Close(); }, true));
        buttons.Controls.Add(Ui.MakeButton("Hủy", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
        grid.Dock = DockStyle.Top;
        scroll.Controls.Add(grid);
        Controls.Add(scroll);
        Controls.Add(buttons);
    }
}
