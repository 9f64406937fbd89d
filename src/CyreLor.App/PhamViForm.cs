/*
 * A dialog that sets which of the account's orders this machine manages: one of four modes, a
 * domain pattern text, or a hand-checked list of orders. When the window is shown it fetches the
 * orders through the engine's API, drops cancelled, rejected and refunded ones, and binds the
 * search-filtered rows to the grid. The case-insensitive set `_daChon` holds the chosen order ids
 * across every rebuild of the rows. Checkbox edits, the bulk buttons and machine detection all
 * update that set. `Luu` writes the mode, the list and the parsed patterns into the config and
 * saves. The dialog closes with OK only if saving succeeds.
 */
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;

namespace CyreLor.App;

/// <summary>Cửa sổ chọn đơn hàng máy này phụ trách.</summary>
public sealed class PhamViForm : Form
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    /// <summary>
    /// Seeded from the saved list, so ids that are no longer fetched stay selected and are written
    /// back on save.
    /// </summary>
    private readonly HashSet<string> _daChon;

    private readonly RadioButton _tatCa = new() { Text = "Tất cả đơn tài khoản thấy được", AutoSize = true };
    private readonly RadioButton _danhSach = new() { Text = "Chỉ những đơn tôi tích chọn bên dưới", AutoSize = true };
    private readonly RadioButton _tenMien = new() { Text = "Đơn có tên miền khớp mẫu:", AutoSize = true };
    private readonly RadioButton _trenMay = new() { Text = "Chỉ đơn có tên miền đang chạy trên chính máy này", AutoSize = true };
    private readonly TextBox _mau = Ui.MakeText("", false, 34);
    private readonly DataGridView _bang = new();
    private readonly TextBox _tim = Ui.MakeText("", false, 16);
    private readonly Label _tomTat = Ui.MakeLabel("", false, true);
    /// <summary>
    /// Stays empty until `TaiAsync` finishes. Before that, machine detection has nothing to check
    /// and the summary leaves out the total.
    /// </summary>
    private List<OrderSummary> _tatCaDon = new();

    public PhamViForm(AgentEngine engine, ConfigStore cfg)
    {
        _engine = engine;
        _cfg = cfg;
        _daChon = new(cfg.Current.QuanLy.DanhSachDon, StringComparer.OrdinalIgnoreCase);

        Text = "Đơn hàng máy này phụ trách — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(Ui.Em(this, 72), Ui.Em(this, 38));
        MinimumSize = new(Ui.Em(this, 52), Ui.Em(this, 28));

        var c = cfg.Current.QuanLy;
        // If the saved mode matches none of the four values, no button starts checked and `Luu`
        // falls back to `TatCa`.
        _tatCa.Checked = c.CheDo == CheDoQuanLy.TatCa;
        _danhSach.Checked = c.CheDo == CheDoQuanLy.DanhSach;
        _tenMien.Checked = c.CheDo == CheDoQuanLy.TenMien;
        _trenMay.Checked = c.CheDo == CheDoQuanLy.TrenMayNay;
        // `Luu` splits on commas and spaces, which undoes this ", " join.
        _mau.Text = string.Join(", ", c.MauTenMien);

        var cheDo = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 8, 10, 4) };
        cheDo.Controls.Add(Ui.MakeLabel("Máy này phụ trách:", true, false));
        cheDo.Controls.Add(_tatCa);
        cheDo.Controls.Add(_danhSach);
        cheDo.Controls.Add(Ui.MakeRow(_tenMien, _mau));
        cheDo.Controls.Add(_trenMay);
        cheDo.Controls.Add(Ui.MakeLabel("Mẫu tên miền cách nhau bằng dấu phẩy, ví dụ: congty.com, *.chinhanh.vn — khớp cả tên miền con.", false, true));
        cheDo.Controls.Add(Ui.MakeLabel("Đơn ngoài phạm vi sẽ không hiện trong danh sách và dịch vụ nền cũng không đụng tới.", false, true));

        var thanhTim = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(10, 2, 10, 4) };
        thanhTim.Controls.Add(Ui.MakeLabel("Tìm:", false, false));
        // Every keystroke rebuilds the grid rows from `_tatCaDon`.
        _tim.TextChanged += (_, _) => Ve();
        thanhTim.Controls.Add(_tim);
        thanhTim.Controls.Add(Ui.MakeButton("Chọn hết đang hiện", (_, _) => TichHang(true)));
        thanhTim.Controls.Add(Ui.MakeButton("Bỏ chọn đang hiện", (_, _) => TichHang(false)));
        thanhTim.Controls.Add(Ui.MakeButton("Chọn đơn có trên máy này", async (_, _) => await ChonTheoMayAsync()));

        _bang.Dock = DockStyle.Fill;
        _bang.AutoGenerateColumns = false;
        _bang.AllowUserToAddRows = false;
        _bang.AllowUserToDeleteRows = false;
        _bang.RowHeadersVisible = false;
        _bang.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _bang.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _bang.BackgroundColor = SystemColors.Window;
        _bang.BorderStyle = BorderStyle.None;
        _bang.RowTemplate.Height = Ui.Em(this, 1.9f);
        _bang.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", DataPropertyName = "Chon", FillWeight = 5 });
        Cot("Mã đơn", "OrderId", 12);
        Cot("Tên miền", "Domain", 30);
        Cot("Sản phẩm", "ProductName", 22);
        Cot("Trạng thái", "Status", 14);
        Cot("Hết hạn", "ValidTill", 12);
        // A checkbox edit stays pending until the cell loses focus. Committing as soon as it is
        // dirty makes `CellValueChanged` fire on the click itself, so `_daChon` and the summary
        // update at once.
        _bang.CurrentCellDirtyStateChanged += (_, _) => { if (_bang.IsCurrentCellDirty) _bang.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _bang.CellValueChanged += (_, e) =>
        {
            // Row index -1 is the header row. Only the checkbox column changes the selection.
            if (e.RowIndex < 0 || _bang.Columns[e.ColumnIndex].DataPropertyName != "Chon") return;
            if (_bang.Rows[e.RowIndex].DataBoundItem is not Dong d) return;
            if (d.Chon) _daChon.Add(d.OrderId); else _daChon.Remove(d.OrderId);
            CapNhatTomTat();
        };

        _tomTat.Dock = DockStyle.Bottom;
        _tomTat.Padding = new Padding(10, 4, 10, 4);
        var nut = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        nut.Controls.Add(Ui.MakeButton("Lưu", (_, _) => Luu(), true));
        nut.Controls.Add(Ui.MakeButton("Hủy", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));

        // Docking is laid out in reverse of the order controls are added. The Fill grid, added
        // first, gets only the space left after the bottom and top panels, and `cheDo`, added
        // last, sits topmost above the search bar.
        Controls.Add(_bang);
        Controls.Add(_tomTat);
        Controls.Add(nut);
        Controls.Add(thanhTim);
        Controls.Add(cheDo);

        var nhom = new[] { _tatCa, _danhSach, _tenMien, _trenMay };
        foreach (var rb in nhom)
            rb.CheckedChanged += (_, _) =>
            {
                // _tenMien nằm trong hàng riêng (Ui.MakeRow) nên không cùng nhóm radio: tự bỏ chọn các nút kia.
                if (rb.Checked) foreach (var khac in nhom) if (khac != rb) khac.Checked = false;
                CapNhatBat();
            };
        CapNhatBat();
        // Loading waits for `Shown` so the window appears before the network call starts.
        Shown += async (_, _) => await TaiAsync();
    }

    /// <summary>
    /// Adds a read-only text column bound to a `Dong` property. `rong` is a relative fill weight
    /// measured against the checkbox column's 5.
    /// </summary>
    private void Cot(string ten, string thuoctinh, int rong)
    {
        _bang.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ten, DataPropertyName = thuoctinh, ReadOnly = true, FillWeight = rong, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
    }

    private void CapNhatBat()
    {
        _mau.Enabled = _tenMien.Checked;
        // The list and search can only be used in `DanhSach` mode. `_daChon` is still saved
        // whatever the mode.
        _bang.Enabled = _danhSach.Checked;
        _tim.Enabled = _danhSach.Checked;
        CapNhatTomTat();
    }

    private async Task TaiAsync()
    {
        Cursor = Cursors.WaitCursor;
        _tomTat.Text = "Đang lấy danh sách đơn hàng…";
        try
        {
            var s = await _engine.Api.GetOrdersAsync();
            _tatCaDon = s;
            // Status is compared exactly and case-sensitively, and every other status is kept.
            // This line replaces the unfiltered list assigned just above.
            _tatCaDon = _tatCaDon.Where(o => o.Status is not ("cancelled" or "rejected" or "refunded")).ToList();
            Ve();
        }
        catch (Exception ex)
        {
            _tomTat.Text = "Không lấy được danh sách: " + ex.Message;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Ve()
    {
        // The lowercased term is matched as a substring of the id, domain, extra names and product
        // name joined with spaces. For example, "congty" matches the domain "shop.congty.com".
        var kt = _tim.Text.Trim().ToLowerInvariant();
        IEnumerable<OrderSummary> xem = _tatCaDon;
        if (kt.Length > 0)
        {
            xem = xem.Where(o => (o.OrderId + " " + o.Domain + " " + string.Join(" ", o.San) + " " + o.Product?.Name)
                .ToLowerInvariant().Contains(kt));
        }
        // Fresh `Dong` rows are built each time, with their checks taken from `_daChon`, so
        // selections hidden by the filter are not lost.
        _bang.DataSource = xem.Select(o => new Dong { O = o, Chon = _daChon.Contains(o.OrderId) }).ToList();
        CapNhatTomTat();
    }

    private void TichHang(bool tich)
    {
        // Walks only the rows currently shown, so the bulk buttons act on the search result.
        foreach (DataGridViewRow row in _bang.Rows)
        {
            if (row.DataBoundItem is not Dong d) continue;
            d.Chon = tich;
            if (tich) _daChon.Add(d.OrderId); else _daChon.Remove(d.OrderId);
        }
        // `Dong` raises no change notifications, so the grid must be repainted to show the new
        // check states.
        _bang.Refresh();
        CapNhatTomTat();
    }

    private async Task ChonTheoMayAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The engine's detection runs off the UI thread. Matches are only ever added, never
            // removed, and the count includes orders that were already selected.
            var trenMay = await Task.Run(() => _engine.LocDonQuanLyTheoMay(_tatCaDon));
            foreach (var o in trenMay)
                _daChon.Add(o.OrderId);
            Ve();
            // Set after `Ve`, so it replaces the summary that `Ve` just wrote.
            _tomTat.Text = $"Đã tích thêm {trenMay.Count} đơn có tên miền trên máy này.";
        }
        catch (Exception ex)
        {
            Ui.Warn("Không dò được: " + ex.Message);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void CapNhatTomTat()
    {
        if (!_danhSach.Checked)
        {
            // Outside list mode, the summary names the active mode instead of a count.
            _tomTat.Text = _tatCa.Checked ? "Đang quản lý mọi đơn của tài khoản."
                : _tenMien.Checked ? "Đang lọc theo mẫu tên miền."
                : "Chỉ quản lý đơn có tên miền chạy trên máy này.";
            return;
        }
        _tomTat.Text = $"Đã chọn {_daChon.Count} đơn"
                       + (_tatCaDon.Count > 0 ? $" trong {_tatCaDon.Count} đơn của tài khoản." : ".")
                       + (_daChon.Count == 0 ? "  (chưa chọn đơn nào thì app vẫn quản tất cả)" : "");
    }

    private void Luu()
    {
        var q = _cfg.Current.QuanLy;
        // Checked in a fixed order. If no button is checked, the mode falls back to `TatCa`.
        q.CheDo = _danhSach.Checked ? CheDoQuanLy.DanhSach
            : _tenMien.Checked ? CheDoQuanLy.TenMien
            : _trenMay.Checked ? CheDoQuanLy.TrenMayNay
            : CheDoQuanLy.TatCa;
        // The selection is kept even when another mode is chosen.
        q.DanhSachDon = _daChon.ToList();
        // Splits on commas, semicolons and spaces, then drops duplicates with case-sensitive
        // matching. For example, "a.com; *.b.vn a.com" gives ["a.com", "*.b.vn"].
        q.MauTenMien = _mau.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        try
        {
            // The config object was already changed above. If `Save` throws, the new values stay
            // in memory while the dialog stays open.
            _cfg.Save();
            AppLog.Info($"Phạm vi quản lý: {q.CheDo}" +
                        (q.CheDo == CheDoQuanLy.DanhSach ? $" ({q.DanhSachDon.Count} đơn)" : "") +
                        (q.CheDo == CheDoQuanLy.TenMien ? " (" + string.Join(", ", q.MauTenMien) + ")" : ""), "gui");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Ui.Warn("Không lưu được cấu hình: " + ex.Message);
        }
    }

    /// <summary>
    /// The grid row model. Its properties match the columns' `DataPropertyName` values, and only
    /// `Chon` can be set.
    /// </summary>
    private sealed class Dong
    {
        public OrderSummary O { get; init; } = null!;
        public bool Chon { get; set; }
        public string OrderId => O.OrderId;
        /// <summary>
        /// Appends the number of extra names. For example, "a.com" with two extras shows "a.com
        /// (+2)".
        /// </summary>
        public string Domain => O.Domain + (O.San.Count > 0 ? $" (+{O.San.Count})" : "");
        public string ProductName => O.Product?.Name ?? "";
        public string Status => O.Status;
        /// <summary>
        /// Shown as day/month/year, or empty when there is no date.
        /// </summary>
        public string ValidTill => O.ValidTill?.ToString("dd/MM/yyyy") ?? "";
    }
}
