/*
 * Shows the validation instructions for one domain in a read-only monospace box and offers four
 * actions. Close and Copy act locally. Recheck and Set Value pass the item's OrderId to the engine
 * and show a wait cursor while the call runs. Recheck reports its result in a message box. Set
 * Value replaces the box text with the engine's new detail and message.
 */
using System.Drawing;
using System.Windows.Forms;
using CyreLor.Core.Engine;

namespace CyreLor.App;

/// <summary>
/// Hướng dẫn tự xác thực từng tên miền (bản ghi DNS / tệp HTTP) mà engine ghi lại, chép được;
/// kèm nút đặt lại giá trị xác thực và nút báo nhà cung cấp kiểm tra lại.
/// </summary>
public sealed class ManualDcvForm : Form
{
    private readonly TextBox _box;

    public ManualDcvForm(AgentItem item, string huongDan, AgentEngine engine)
    {
        Text = "Tự xác thực " + item.Domain + " — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont();
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(Ui.Em(this, 60), Ui.Em(this, 34));
        MinimumSize = new Size(Ui.Em(this, 40), Ui.Em(this, 20));

        // Converting "\r\n" to "\n" first, then every "\n" to Environment.NewLine, makes every
        // line ending uniform without doubling existing CRLF pairs.
        _box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Text = huongDan.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints)
        };
        // With RightToLeft flow, the first button added (Close) sits at the far right and later
        // buttons stack to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.Add(Ui.MakeButton("Đóng", (_, _) => Close(), true));
        buttons.Controls.Add(Ui.MakeButton("Chép", (_, _) => Ui.CopyToClipboard(_box.Text)));
        buttons.Controls.Add(Ui.MakeButton("Báo kiểm tra lại", async (_, _) =>
        {
            // The finally block restores the default cursor even when the engine call throws.
            Cursor = Cursors.WaitCursor;
            try { var r = await engine.RecheckAsync(item.OrderId); if (r.Success) Ui.Info(r.Message); else Ui.Warn(r.Message); }
            finally { Cursor = Cursors.Default; }
        }));
        buttons.Controls.Add(Ui.MakeButton("Đặt giá trị xác thực", async (_, _) =>
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var r = await engine.ValidateAsync(item.OrderId);
                // When Detail is blank, only Message is shown. Otherwise Detail comes first, then
                // a blank line, then Message.
                var moi = string.IsNullOrWhiteSpace(r.Detail) ? r.Message : r.Detail + Environment.NewLine + Environment.NewLine + r.Message;
                _box.Text = moi.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }
            finally { Cursor = Cursors.Default; }
        }));
        // The Fill box is added before the Bottom panel so the panel claims its strip first and
        // the box fills only the space left over.
        Controls.Add(_box);
        Controls.Add(buttons);
    }
}
