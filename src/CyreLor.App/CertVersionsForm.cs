/*
 * Shows every issued certificate version of one order in a read-only grid and can probe the
 * order's host on port 443 to find out which version the server is sending. LoadAsync runs when
 * the form is first shown and again on Refresh. It replaces _versions, rebinds the grid and
 * rewrites the summary label. TestAsync then matches the server's thumbprint against that same
 * _versions list. Both handlers show the wait cursor, restore it in finally, and turn failures
 * into warning dialogs instead of throwing.
 */
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Engine;

namespace CyreLor.App;

/// <summary>
/// Danh sách các lần cấp chứng chỉ của order và kiểm tra TLS cổng 443 của domain —
/// biết máy chủ đang phục vụ bản nào.
/// </summary>
public sealed class CertVersionsForm : Form
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    private readonly AgentItem _item;
    private readonly DataGridView _grid = new();
    private readonly Label _tomtat = Ui.MakeLabel("", false, true);
    /// <summary>
    /// Starts empty, not null, so a TLS test run before any successful load simply finds no
    /// matching version.
    /// </summary>
    private List<CertVersion> _versions = new();

    public CertVersionsForm(AgentItem item, AgentEngine engine, ConfigStore cfg)
    {
        _item = item;
        _engine = engine;
        _cfg = cfg;

        Text = $"Các lần cấp chứng chỉ — {item.Domain} ({item.OrderId})";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(Ui.Em(this, 76), Ui.Em(this, 32));
        MinimumSize = new Size(Ui.Em(this, 52), Ui.Em(this, 22));

        var thanhCong = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        thanhCong.Controls.Add(Ui.MakeButton("Làm mới", async (_, _) => await LoadAsync()));
        thanhCong.Controls.Add(Ui.MakeButton("Kiểm tra TLS đang phục vụ", async (_, _) => await TestAsync()));
        // Uses the grid's current row; when nothing is selected the button does nothing.
        thanhCong.Controls.Add(Ui.MakeButton("Chép vân tay", (_, _) => { var row = Selected(); if (row != null) Ui.CopyToClipboard(row.Thumbprint); }));

        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.None;
        _grid.RowTemplate.Height = Ui.Em(this, 1.9f);
        // With AutoSizeColumnsMode set to Fill, each weight is a relative share of the width. For
        // example, Serial at 18 gets 4.5 times the width of "#" at 4. The "#" column binds
        // Row.Version.
        Col("#", "Version", 4);
        Col("Serial", nameof(Row.Serial), 18);
        Col("Cấp bởi", nameof(Row.Issuer), 16);
        Col("Hiệu lực từ", nameof(Row.TuText), 10);
        Col("Đến", nameof(Row.DenText), 10);
        Col("Còn", nameof(Row.ConText), 8);
        Col("Tình trạng", nameof(Row.StatusText), 12);
        Col("Vân tay (SHA-1)", nameof(Row.Thumbprint), 22);

        _tomtat.Dock = DockStyle.Bottom;
        _tomtat.Padding = new Padding(8, 4, 8, 6);

        // The grid is added before the docked toolbar and label so that they claim the top and
        // bottom edges and the Fill grid takes only the space left over.
        Controls.Add(_grid);
        Controls.Add(_tomtat);
        Controls.Add(thanhCong);

        // Loading waits for Shown so the window is already visible while the list is fetched.
        Shown += async (_, _) => await LoadAsync();
    }

    private void Col(string header, string prop, int em)
        => _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = prop, FillWeight = em, SortMode = DataGridViewColumnSortMode.NotSortable });

    /// <summary>
    /// Wraps a CertVersion so data binding sees display strings. A missing date becomes an empty
    /// string, and remaining time reads "hết hạn" when expired or, for example, "12 ngày"
    /// otherwise.
    /// </summary>
    private sealed class Row
    {
        public CertVersion V { get; init; } = null!;
        public int Version => V.Version;
        public string Serial => V.Serial;
        public string Issuer => V.Issuer;
        public string TuText => V.ValidFrom?.ToString("dd/MM/yyyy") ?? "";
        public string DenText => V.ValidTill?.ToString("dd/MM/yyyy") ?? "";
        public string ConText => V.Expired ? "hết hạn" : V.DaysLeft + " ngày";
        public string StatusText => V.StatusText;
        public string Thumbprint => V.Thumbprint;
    }

    /// <summary>
    /// Returns null when there is no current row or the row is not bound to a Row.
    /// </summary>
    private CertVersion? Selected() => (_grid.CurrentRow?.DataBoundItem as Row)?.V;

    private async Task LoadAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            _engine.Api.XoaNhoTam(_item.OrderId);   // như OrderDetailForm.LoadAsync: không đọc bản nhớ 30 giây
            _versions = await _engine.Api.GetCertVersionsAsync(_item.OrderId, true);
            // Each load builds a fresh Row list, so any earlier colouring is lost and must be
            // reapplied below.
            _grid.DataSource = _versions.Select(v => new Row { V = v }).ToList();
            // Tô màu: bản đang dùng = màu "active", bản đã hết hạn = xám, còn lại = màu "new".
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.DataBoundItem is not Row r) continue;
                row.DefaultCellStyle.BackColor = r.V.Current ? Ui.MauTrangthai("active")
                    : r.V.Expired ? SystemColors.Control
                    : Ui.MauTrangthai("new");
                if (r.V.Expired) row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
            }
            // Only the first version flagged Current is reported; if none is flagged, the summary
            // says "không xác định".
            var dangDung = _versions.FirstOrDefault(v => v.Current);
            _tomtat.Text = $"{_versions.Count} lần cấp · bản đang dùng: {(dangDung == null ? "không xác định" : $"#{dangDung.Version} serial {dangDung.Serial}, hết hạn {dangDung.ValidTill:dd/MM/yyyy}")}. " +
                "Bản cũ vẫn còn tin cậy cho tới khi hết hạn.";
        }
        catch (Exception ex) { Ui.Warn("Không lấy được danh sách: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private async Task TestAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The inner catch turns any probe or dialog error into a warning, while the outer
            // finally still restores the cursor.
            try
            {
                // The probe targets the host DcvCalculator.Root derives from the order's domain,
                // not the domain string itself.
                var host = DcvCalculator.Root(_item.Domain);
                TlsTestResult r = await TlsTester.TestAsync(host, 443);
                // The comparison ignores case. If the list is empty or was never loaded, no
                // version matches and the report shows the mismatch message.
                var dangDung = _versions.FirstOrDefault(v => v.Thumbprint.Equals(r.Thumbprint, StringComparison.OrdinalIgnoreCase));
                var bao = r.Summary() + "\n\n" + (dangDung != null
                    ? $"Máy chủ đang phục vụ bản #{dangDung.Version} (serial {dangDung.Serial})."
                    : "Vân tay máy chủ trả về không khớp bản nào trong danh sách — có thể đang dùng chứng chỉ của đơn khác.");
                // The report dialog is disposed as soon as its modal display closes.
                using var f = new TextReportForm("Chứng chỉ đang phục vụ", bao, _cfg);
                f.ShowDialog(this);
            }
            catch (Exception ex) { Ui.Warn($"Không kiểm tra được: {ex.Message}"); }
        }
        finally { Cursor = Cursors.Default; }
    }
}
