using System.Drawing;
using System.Windows.Forms;
using CyreLor.Core.Config;

namespace CyreLor.App;

/// <summary>
/// Cửa sổ xem nội dung dài (CSR/CRT, kết quả xác thực…) kèm nút Chép. Chỉ đọc; cuộn được cả
/// theo chiều ngang lẫn dọc để các dòng base64 / token … không bị cắt.
/// </summary>
public sealed class TextReportForm : Form
{
    public TextReportForm(string title, string content, ConfigStore cfg)
    {
        Text = title + " — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(Ui.Em(this, 60), Ui.Em(this, 34));
        MinimumSize = new Size(Ui.Em(this, 40), Ui.Em(this, 20));

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Text = content.Replace("\n", Environment.NewLine),
            Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints)
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.Add(Ui.MakeButton("Đóng", (_, _) => Close(), true));
        // Copies the content as passed in, not the newline-converted text shown in the box.
        buttons.Controls.Add(Ui.MakeButton("Chép", (_, _) => Ui.CopyToClipboard(content)));
        Controls.Add(box);
        Controls.Add(buttons);
    }
}
