/*
 * FlowStrip paints a horizontal row of status dots with connectors, names and notes from a list of
 * FlowStep values, and repaints whenever that list is replaced. KiemTraCaiDatForm takes a host and
 * port, fetches the order's details, reads the thumbprint and expiry from its PEM certificate, and
 * runs TlsTester against the typed host and, optionally, every order domain. Each host passes only
 * if the TLS test succeeds and, when the order has a certificate, the served thumbprint matches
 * it. The per-host report goes to a read-only text box, and a count line goes to the summary
 * label.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyreLor.App;

/// <summary>0 = chưa tới, 1 = đang thực hiện, 2 = xong, 3 = cần bổ sung.</summary>
public sealed class FlowStep
{
    public string Ten { get; init; } = "";
    /// <summary>
    /// OnPaint styles by this value: 2 is green with a checkmark, 1 orange, 3 red, and any other
    /// value grey. A value of 1 or 3 gives a bold name, and 0 gives grey text.
    /// </summary>
    public int TinhTrang { get; init; }
    public string GhiChu { get; init; } = "";
}

/// <summary>Dải các bước thực hiện của đơn — dạng trình hướng dẫn nhỏ.</summary>
public sealed class FlowStrip : Panel
{
    private List<FlowStep> _buoc = new();

    public FlowStrip()
    {
        DoubleBuffered = true;
        // The strip starts with zero height, so nothing shows until the caller sets a height.
        Height = 0;
    }

    public void DatBuoc(IEnumerable<FlowStep> buoc)
    {
        // The sequence is copied into a new list once, and the invalidate call queues a repaint
        // from it.
        _buoc = buoc.ToList();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // With no steps nothing is drawn, which also avoids dividing the width by zero below.
        if (_buoc.Count == 0) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // Each step gets an equal column. For example, a width of 600 with 4 steps gives 150 per
        // column and centres at 75, 225, 375 and 525.
        float rongO = (float)Width / _buoc.Count;
        int caoChu = Font.Height;
        // The dot row sits a quarter font height above the middle to leave room below for the
        // labels. With Height 80 and a font height of 16, tam is 36 and banKinh is 8.8.
        float tam = Height / 2f - caoChu * 0.25f;
        float banKinh = caoChu * 0.55f;
        for (int i = 0; i < _buoc.Count; i++)
        {
            var b = _buoc[i];
            float tamO = rongO * i + rongO / 2f;
            Color mau = b.TinhTrang switch
            {
                2 => Color.FromArgb(56, 142, 60),
                1 => Color.FromArgb(230, 145, 20),
                3 => Color.FromArgb(198, 40, 40),
                _ => Color.FromArgb(190, 190, 190),
            };
            // Nối hai bước.
            if (i < _buoc.Count - 1)
            {
                // The connector runs from this dot's right edge to the next dot's left edge, is at
                // least 2 px wide, and turns green only when this step is finished.
                using var butNoi = new Pen(b.TinhTrang == 2
                    ? Color.FromArgb(56, 142, 60)
                    : Color.FromArgb(205, 205, 205), Math.Max(2f, caoChu * 0.12f));
                g.DrawLine(butNoi, tamO + banKinh, tam, tamO + rongO - banKinh, tam);
            }
            // Chấm bước.
            using var toCham = new SolidBrush(mau);
            g.FillEllipse(toCham, tamO - banKinh, tam - banKinh, banKinh * 2, banKinh * 2);
            if (b.TinhTrang == 2)
            {
                using var bt = new Pen(Color.White, Math.Max(1.6f, caoChu * 0.1f));
                // These three points form a white checkmark inside the dot, drawn only for
                // finished steps.
                g.DrawLines(bt, new[]
                {
                    new PointF(tamO - banKinh * 0.45f, tam),
                    new PointF(tamO - banKinh * 0.10f, tam + banKinh * 0.4f),
                    new PointF(tamO + banKinh * 0.5f, tam - banKinh * 0.45f),
                });
            }
            // Tên bước + ghi chú.
            using var chu = new SolidBrush(b.TinhTrang == 0
                ? SystemColors.GrayText : SystemColors.ControlText);
            using var dinh = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter,
            };
            // A new bold font is made only for statuses 1 and 3, so only those are disposed at the
            // end of the loop; the control's own Font must stay alive.
            var fontChu = b.TinhTrang is 1 or 3
                ? new Font(Font, FontStyle.Bold) : Font;
            // The name occupies the full column just under the dot, and overflow is trimmed with
            // an ellipsis.
            g.DrawString(b.Ten, fontChu, chu,
                new RectangleF(rongO * i, tam + banKinh + 2, rongO, caoChu + 2), dinh);
            if (!string.IsNullOrWhiteSpace(b.GhiChu))
            {
                using var xam = new SolidBrush(SystemColors.GrayText);
                // The note goes one font height below the name and is skipped when blank.
                g.DrawString(b.GhiChu, Font, xam,
                    new RectangleF(rongO * i, tam + banKinh + caoChu + 3, rongO, caoChu + 2), dinh);
            }
            if (b.TinhTrang is 1 or 3) fontChu.Dispose();
        }
    }
}

/// <summary>Kiểm tra chứng chỉ đang cài trên máy chủ có đúng là chứng chỉ của đơn hay không.</summary>
public sealed class KiemTraCaiDatForm : Form
{
    private readonly CyreLor.Core.Engine.AgentItem _item;
    private readonly CyreLor.Core.Engine.AgentEngine _engine;
    private readonly CyreLor.Core.Config.ConfigStore _cfg;
    private readonly TextBox _host;
    private readonly NumericUpDown _cong;
    private readonly CheckBox _tatCa;
    private readonly TextBox _ketqua;
    private readonly Label _tomtat;

    public KiemTraCaiDatForm(
        CyreLor.Core.Engine.AgentItem item,
        CyreLor.Core.Engine.AgentEngine engine,
        CyreLor.Core.Config.ConfigStore cfg)
    {
        _item = item;
        _engine = engine;
        _cfg = cfg;
        Text = "Kiểm tra cài đặt — " + item.Domain;
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(Ui.Em(this, 66), Ui.Em(this, 34));
        MinimumSize = new Size(Ui.Em(this, 48), Ui.Em(this, 22));

        _host = Ui.MakeText("", false, 26);
        // The port is limited to 1–65535 and defaults to 443.
        _cong = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 443, Width = 80 };
        _tatCa = new CheckBox { Text = "Kiểm tra mọi tên miền của đơn", AutoSize = true, Checked = true };
        _ketqua = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false,
            Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both,
            BackColor = SystemColors.Window,
        };
        _ketqua.Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints);
        _tomtat = Ui.MakeLabel("", false, true);
        // The host field starts with DcvCalculator.Root applied to the order domain.
        _host.Text = CyreLor.Core.Dcv.DcvCalculator.Root(item.Domain);

        var hang = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Padding = new Padding(6),
        };
        _cong.Width = Ui.Em(this, 5.5f);
        hang.Controls.Add(Ui.MakeLabel("Máy chủ / tên miền:"));
        hang.Controls.Add(_host);
        hang.Controls.Add(Ui.MakeLabel("Cổng:"));
        hang.Controls.Add(_cong);
        hang.Controls.Add(Ui.MakeButton("Kiểm tra", async (_, _) => await ChayAsync(), kieuDo: true));
        hang.Controls.Add(Ui.MakeButton("Chép kết quả", (_, _) => Ui.CopyToClipboard(_ketqua.Text)));

        var goi = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Padding = new Padding(6, 0, 6, 4),
        };
        goi.Controls.Add(_tatCa);
        goi.Controls.Add(Ui.MakeLabel("Nhập IP hoặc tên máy chủ khác nếu chứng chỉ được cài ở nơi khác (vd 1.2.3.4, mail.congty.com, cổng 465/993/3389…).", false, true));

        _tomtat.Dock = DockStyle.Bottom;
        _tomtat.Padding = new Padding(8, 4, 8, 6);
        // The Fill text box is added first so the docked label and rows claim their edges before
        // it takes the remaining space.
        Controls.Add(_ketqua);
        Controls.Add(_tomtat);
        Controls.Add(goi);
        Controls.Add(hang);

        // A check runs automatically as soon as the form is first shown.
        Shown += async (_, _) => await ChayAsync();
    }

    private async Task ChayAsync()
    {
        var host = _host.Text.Trim();
        // A blank host only shows a warning, and nothing is fetched.
        if (string.IsNullOrWhiteSpace(host)) { Ui.Warn("Nhập tên miền hoặc địa chỉ máy chủ."); return; }
        var cong = (int)_cong.Value;
        Cursor = Cursors.WaitCursor;
        _ketqua.Text = "Đang kiểm tra…";
        try
        {
            var chiTiet = await _engine.Api.GetOrderDetailsAsync(_item.OrderId);
            string? vanTayDon = null;
            DateTime? hanDon = null;
            // With no certificate on the order, vanTayDon stays null and each host is judged by
            // r.Ok alone.
            if (!string.IsNullOrWhiteSpace(chiTiet.Crt))
            {
                using var cert = System.Security.Cryptography.X509Certificates
                    .X509Certificate2.CreateFromPem(chiTiet.Crt);
                vanTayDon = cert.Thumbprint;
                hanDon = cert.NotAfter;
            }
            // Danh sách máy chủ nên thử: điểm do khách nhập, rồi (tuỳ chọn) mọi tên miền của đơn.
            var dsHost = new List<string> { host };
            // Order domains are added after the typed host, and names are compared
            // case-insensitively so duplicates are dropped. Typing "a.com" while the order also
            // yields "A.com" tests it once.
            if (_tatCa.Checked)
                foreach (var ten in chiTiet.AllDomains.Select(CyreLor.Core.Dcv.DcvCalculator.Root))
                    if (!dsHost.Contains(ten, StringComparer.OrdinalIgnoreCase)) dsHost.Add(ten);

            var bao = new System.Text.StringBuilder();
            int dat = 0;
            foreach (var h in dsHost)
            {
                // Hosts are tested one after another, each awaited before the next.
                var r = await CyreLor.Core.Certificates.TlsTester.TestAsync(h, cong);
                bool trungDon = vanTayDon is not null &&
                                string.Equals(r.Thumbprint, vanTayDon, StringComparison.OrdinalIgnoreCase);
                // A host that passes the TLS test but serves a different thumbprint is counted as
                // CHƯA ĐẠT.
                bool ok = r.Ok && (vanTayDon is null || trungDon);
                if (ok) dat++;
                bao.AppendLine(new string('─', 60));
                bao.AppendLine($"{(ok ? "ĐẠT" : "CHƯA ĐẠT")}  {h}:{cong}");
                bao.AppendLine(r.Summary());
                if (vanTayDon is not null)
                    bao.AppendLine(trungDon
                        ? "Đúng chứng chỉ của đơn này."
                        : $"KHÁC chứng chỉ của đơn: máy chủ đang dùng vân tay {Ngan(r.Thumbprint)}, " +
                          $"đơn có {Ngan(vanTayDon)} (hết hạn {hanDon:dd/MM/yyyy}).");
                bao.AppendLine();
            }
            // Line endings are normalised to Environment.NewLine. Replacing "\r\n" first keeps
            // existing pairs from gaining an extra "\r".
            _ketqua.Text = bao.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            _tomtat.Text = $"{dat}/{dsHost.Count} điểm kiểm tra đạt · cổng {cong} · lúc {DateTime.Now:HH:mm:ss}";
            CyreLor.Core.AppLog.Info($"[{_item.OrderId}] Kiểm tra cài đặt {host}:{cong} — {dat}/{dsHost.Count} đạt.", "ui");
        }
        catch (Exception ex)
        {
            // Any exception, including one from the order lookup or PEM parsing, ends the whole
            // run with one message, and the summary is cleared.
            _ketqua.Text = "Không kiểm tra được: " + ex.Message;
            _tomtat.Text = "";
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Blank values show "(không có)", and longer values keep their first 16 characters plus "…". A
    /// 40-character thumbprint therefore shows 16 characters and an ellipsis.
    /// </summary>
    private static string Ngan(string? s) => string.IsNullOrWhiteSpace(s) ? "(không có)"
        : s.Length <= 16 ? s : s[..16] + "…";
}
