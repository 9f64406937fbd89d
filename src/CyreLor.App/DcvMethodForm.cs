/*
 * Dialog that lets the user pick a domain-validation method for a reissue, or leave the choice to
 * the app. The constructor asks DcvCalculator for the methods allowed for the given domains, keeps
 * the raw codes in _values and lists them in a drop-down behind a leading "auto" entry, with
 * readable labels for known codes. After the dialog closes with OK, the caller reads Method, which
 * maps the selected row back to its raw code.
 */
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;

namespace CyreLor.App;

/// <summary>
/// Hộp chọn phương thức xác thực tên miền khi gửi cấp lại đơn.
/// </summary>
public sealed class DcvMethodForm : Form
{
    /// <summary>
    /// Phương thức đã chọn, hoặc null khi để app tự chọn.
    /// </summary>
    public string? Method =>
        _method.SelectedIndex > 0 ? _values[_method.SelectedIndex - 1] : null;

    private readonly ComboBox _method = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Raw codes in the same order as combo rows from index 1 on, so row i maps to _values[i - 1];
    /// selecting row 2 returns _values[1].
    /// </summary>
    private readonly List<string> _values = new();

    public DcvMethodForm(ConfigStore cfg, IEnumerable<string> domains, string title)
    {
        Text = "Phương thức xác thực — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        Size = new Size(Ui.Em(this, 50), Ui.Em(this, 22));
        MinimumSize = new Size(Ui.Em(this, 40), Ui.Em(this, 16));

        // The domains are materialized once so both DcvCalculator calls see the same list even if
        // the source is a lazy sequence.
        var arr = domains.ToList();
        bool wc = DcvCalculator.IsWildcard(arr);
        _values.AddRange(DcvCalculator.MethodsFor(arr));

        _method.Width = Ui.Em(this, 24);
        _method.Items.Add("Để app tự chọn");    // chỉ mục 0: trả null
        foreach (string v in _values)
            _method.Items.Add(v switch
            {
                "dns" => "CNAME qua DNS (khuyên dùng)",
                "http" => "Tệp trên web — http",
                "https" => "Tệp trên web — https",
                "email" => "Thư xác thực tới email quản trị",
                _ => v
            });
        // Wildcard: chọn sẵn phương thức đầu tiên; còn lại để app tự chọn.
        _method.SelectedIndex = wc ? 1 : 0;

        var grid = Ui.MakeGrid(2);
        grid.Controls.Add(Ui.MakeLabel("Đơn:"));
        grid.Controls.Add(Ui.MakeLabel(title, true));
        grid.Controls.Add(Ui.MakeLabel("Xác thực bằng:"));
        grid.Controls.Add(_method);
        // An empty label fills the label column, so the hint text lands in the value column under
        // the drop-down.
        grid.Controls.Add(Ui.MakeLabel(""));
        grid.Controls.Add(Ui.MakeLabel(wc
            ? "Đây là chứng chỉ wildcard: CA chỉ chấp nhận CNAME hoặc email."
            : "CNAME hợp với mọi trường hợp; tệp HTTP cần web chạy trên chính máy này.", false, true));

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // The row flows right to left, so the first button added ends up rightmost.
        buttons.Controls.Add(Ui.MakeButton("Gửi cấp lại", (_, _) => { DialogResult = DialogResult.OK; Close(); }, true));
        buttons.Controls.Add(Ui.MakeButton("Hủy", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
        grid.Dock = DockStyle.Top;
        scroll.Controls.Add(grid);
        // The fill panel is added before the bottom-docked button row, so the row claims its strip
        // first and the scroll area takes only what remains.
        Controls.Add(scroll);
        Controls.Add(buttons);
    }
}
