/*
 * Shows certificate orders held by AgentEngine in a filterable grid and runs per-order commands on
 * them from a toolbar. The form creates the ConfigStore and StateStore and passes both to the
 * engine. It redraws the grid through BindGrid when the engine raises ItemsChanged, when a filter
 * control changes, and after each command finishes. Commands get their targets from SelectedItems,
 * which prefers the OrderIds ticked in the check column over the current row. Long work runs
 * through RunBusyAsync, which cancels any earlier run, disables the toolbar and rebinds
 * afterwards. Engine progress messages, and AppLog warnings and errors, go into a capped list at
 * the bottom.
 */
using System.Text;
using System.Windows.Forms;
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Engine;
using CyreLor.Core.Ipc;
using CyreLor.Core.Servers;
using CyreLor.Core.State;

namespace CyreLor.App;

/// <summary>Cửa sổ chính: danh sách đơn + dashboard.</summary>
public sealed class MainForm : Form
{
    private readonly ConfigStore _cfg = new();
    private readonly StateStore _state = new();
    /// <summary>
    /// Built in the constructor rather than here, so the PIN import for elevated runs has already
    /// been applied to the config the engine receives.
    /// </summary>
    private readonly AgentEngine _engine;

    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new();
    private readonly CheckBox _onlyLocal = new();
    private readonly ComboBox _customer = new();
    private readonly ComboBox _status = new();
    /// <summary>
    /// Filled by FillCustomerNamesAsync only while empty, or from the engine's remembered names on
    /// a cached start; a full reload clears it, which makes the next fill download names again.
    /// </summary>
    private readonly Dictionary<int, string> _tenKhach = new(); // id -> tên, tối đa 1 lần gọi getCustomers
    private readonly ListBox _log = new();
    private readonly ToolStripStatusLabel _statusAccount = new();
    private readonly ToolStripStatusLabel _statusService = new();
    private readonly ToolStripStatusLabel _statusScan = new();
    /// <summary>
    /// Holds buttons built by Act; SetBusy enables and disables them together with the toolbar
    /// items.
    /// </summary>
    private readonly List<Button> _actionButtons = [];
    /// <summary>
    /// Every toolbar button and drop-down made by Nut or Nhom is registered here, so SetBusy can
    /// disable the whole toolbar during a busy run.
    /// </summary>
    private readonly List<ToolStripItem> _thanhLenh = []; // nút trên thanh trên cùng
    /// <summary>
    /// Ticked OrderIds, compared without regard to case and kept apart from the grid rows. Ticks
    /// therefore survive rebinding and refiltering, and they include orders the current filter
    /// hides.
    /// </summary>
    private readonly HashSet<string> _daChon = new(StringComparer.OrdinalIgnoreCase); // OrderId đã đánh dấu chọn
    private readonly ToolStripStatusLabel _statusChon = new();
    /// <summary>
    /// Kept as a field so CapNhatKhoaDcv can enable or disable the whole group from the current
    /// selection.
    /// </summary>
    private ToolStripDropDownButton? _nhomDcv;  // nhóm thao tác Validation
    /// <summary>
    /// Hidden until CapNhatNutTaiThem finds that the server has more orders than are loaded.
    /// </summary>
    private ToolStripButton? _nutTaiThem;       // nút lấy tiếp danh sách
    /// <summary>
    /// Debounce timer for the search box: each keystroke restarts it, and BindGrid runs only when
    /// it ticks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hoanLoc = new(); // chờ người ngừng gõ mới lọc lại
    /// <summary>
    /// Suffix text shown after the row count on the scan label. It is set by the first load, the
    /// refresh and the load-more paths, and BindGrid reads it.
    /// </summary>
    private string _ghiChuCapNhat = "";
    /// <summary>
    /// Token source for the current RunBusyAsync run. Each run replaces it, and closing the form
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm()
    {
        // Runs before the engine is constructed, so the engine starts from the config as it stands
        // after the import.
        if (AppPaths.IsElevated)
        {
            _cfg.NhapPinTuTep();
        }
        _engine = new AgentEngine(_cfg, _state);
        _engine.Progress += OnProgress;
        _engine.Api.TienDoTrang += (trang, tong, soDon) =>
            OnProgress($"Đang lấy danh sách… trang {trang}/{tong} ({soDon} đơn)");
        // BeginInvoke queues BindGrid on the form's thread, so the engine may raise ItemsChanged
        // from any thread.
        _engine.ItemsChanged += () => BeginInvoke(new Action(BindGrid)); // danh sách đơn đổi: vẽ lại
        // AppLog.OnEntry is static. The FormClosing handler unsubscribes it so the closed form
        // stops receiving entries.
        AppLog.OnEntry += OnLogEntry;

        Text = Program.Title;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Ui.BieuTuong();
        // Cỡ chữ theo cấu hình, đặt TRƯỚC khi đo kích thước theo Em() để nhà chữ to thì giao diện giãn ra chứ chữ không đè lên nhau.
        Font = Ui.BaseFont(_cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi; // cỡ chữ là người dùng chọn, không được tự thu lại theo màn hình (mặc định .NET làm thế)
        // Sizes are in Em units of the font set above. The window opens at 78×40 em and cannot
        // shrink below 46×26 em.
        MinimumSize = new Size(Ui.Em(this, 46), Ui.Em(this, 26));
        Size = new Size(Ui.Em(this, 78), Ui.Em(this, 40));
        // Called after Font is set, because BuildUi also sizes controls and grid rows with Ui.Em.
        BuildUi();

        // The first load waits for Shown, so the window is already visible before any cache read
        // or network call.
        Shown += async (_, _) => await FirstLoadAsync();
        FormClosing += (_, _) =>
        {
            // Cancels any busy run and detaches the static log handler before disposing. Errors
            // from engine disposal are swallowed so closing still completes.
            _cts?.Cancel();
            AppLog.OnEntry -= OnLogEntry;
            _hoanLoc.Dispose();
            try { _engine.Dispose(); } catch { }
        };
    }

    /// <summary>
    /// Builds the layout: toolbar, filter row, grid with colour legend, then log list and status
    /// strip. It also wires every filter and grid event to BindGrid or to the tick set.
    /// </summary>
    private void BuildUi()
    {
        // Bố cục bốn dòng: thanh lệnh, bộ lọc, lưới đơn, nhật ký + thanh trạng thái.
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // cho phép bóp để bung rộng lưới đơn hàng
        // The log and status row has a fixed height of 8 em, and the grid row takes all remaining
        // height.
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Em(this, 8)));

        var menu = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(Ui.Em(this, 1), Ui.Em(this, 1)),
            Padding = new Padding(4, 2, 4, 2),
        };
        // Bold primary command: an incremental refresh that passes false, so the cache and
        // customer names are kept.
        var capNhat = Nut("Cập nhật dữ liệu mới", async () => await RefreshAsync(false), dam: true);
        capNhat.ToolTipText = "Hỏi máy chủ xem có gì thay đổi và chỉ tải phần mới. Dịch vụ nền cũng tự làm việc này theo lịch.";
        capNhat.AutoToolTip = true;
        menu.Items.Add(capNhat);
        // Starts hidden; CapNhatNutTaiThem shows it after a refresh or a load that leaves orders
        // on the server.
        _nutTaiThem = Nut("Tải thêm đơn", async () => await TaiThemAsync());
        _nutTaiThem.Visible = false; // chỉ hiện khi còn đơn chưa tải
        menu.Items.Add(_nutTaiThem);
        menu.Items.Add(Nut("Chạy kiểm tra ngay", async () => await RunDailyAsync()));
        menu.Items.Add(new ToolStripSeparator());
        // Each menu entry takes an Action. Entries that call async methods discard the returned
        // task, so the menu returns at once and RunBusyAsync handles errors and busy state.
        menu.Items.Add(Nhom("Chứng chỉ",
            ("Xem chi tiết…", ShowDetail),
            ("Các lần cấp…", ShowVersions),
            ("Cấp lại…", () => ReissueSelectedAsync()),
            ("Cài lại", () => SelectedAsync("cài lại", id => _engine.InstallAsync(id))),
            ("Kiểm tra cài đặt…", KiemTraCaiDat),
            ("Kiểm tra TLS thật", () => TestSelectedAsync()),
            ("Lịch cấp lại…", SetSchedule)));
        // Kept in _nhomDcv so selection changes can enable or disable the validation commands as a
        // group.
        _nhomDcv = Nhom("Xác thực tên miền",
            ("Đặt giá trị xác thực", () => ValidateSelectedAsync()),
            ("Gửi kiểm tra tới nhà cung cấp", () => RecheckSelectedAsync()),
            ("Hướng dẫn tự xác thực…", ShowManual));
        menu.Items.Add(_nhomDcv);
        menu.Items.Add(Nhom("Đơn hàng",
            ("Mua chứng chỉ mới…", OpenPurchase),
            ("Đơn máy này phụ trách…", MoPhamVi),
            ("Bỏ qua / Quản lý lại", ToggleIgnore)));
        menu.Items.Add(Nhom("Hệ thống",
            ("Root CA & chuỗi tin cậy…", OpenRootCa),
            ("Cấu hình…", OpenSettings),
            ("Tải lại toàn bộ từ máy chủ", () => RefreshAsync(true)),
            ("Mở thư mục nhật ký", () => Ui.Open(AppPaths.LogDir))));
        top.Controls.Add(menu, 0, 0);

        // Ô tìm nằm riêng một dòng: “Chỉ tên miền có trên máy này” hiện rõ hơn, và khi hẹp thì trạng thái vẫn còn chỗ.
        var filter = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 3, 6, 3) };
        filter.Controls.Add(Ui.MakeLabel("Tìm:"));
        _search.Width = Ui.Em(this, 14);
        // Hoãn 300 mili-giây sau lần gõ cuối mới lọc lại, gõ tiếp thì đếm lại.
        _hoanLoc.Interval = 300;
        // Fires once per pause in typing. It filters the local list first, then may ask the server
        // for matches among orders not yet downloaded.
        _hoanLoc.Tick += async (_, _) =>
        {
            // Stopped first so the handler runs once per pause, not every 300 ms.
            _hoanLoc.Stop();
            BindGrid();
            // Còn đơn chưa tải về máy: hỏi thêm máy chủ bằng ô tìm của API (chi tiết ở AgentEngine.TimTrenMayChuAsync).
            string tuKhoa = _search.Text.Trim();
            // The server search runs only for a term of two or more characters, and only while the
            // engine reports orders not yet downloaded. A one-letter term filters only the local
            // list.
            if (tuKhoa.Length >= 2 && _engine.ConDonChuaTai)
            {
                try
                {
                    if (await _engine.TimTrenMayChuAsync(tuKhoa) > 0)
                    {
                        // TimTrenMayChuAsync returns how many orders it found. A positive count
                        // means new items were merged in, so the grid is drawn again.
                        BindGrid(); // vẽ lại ngay, đơn vừa kéo về xuất hiện khỏi phải gõ lại
                    }
                }
                catch (Exception ex)
                {
                    // On a server search failure the local result already bound stays on screen.
                    AppLog.Debug($"Tìm trên máy chủ lỗi: {ex.Message}", "gui"); // cứ giữ kết quả cục bộ đang có
                }
            }
        };
        // Each keystroke restarts the timer. Typing three letters quickly gives a single filter
        // 300 ms after the last one.
        _search.TextChanged += (_, _) => { _hoanLoc.Stop(); _hoanLoc.Start(); };
        filter.Controls.Add(_search);
        _onlyLocal.Text = "Chỉ tên miền có trên máy này";
        _onlyLocal.AutoSize = true;
        // On by default. RefreshAsync turns it off when no loaded order is on this server.
        _onlyLocal.Checked = true;
        _onlyLocal.Margin = new Padding(12, 6, 3, 3);
        _onlyLocal.CheckedChanged += (_, _) => BindGrid();
        filter.Controls.Add(_onlyLocal);
        filter.Controls.Add(Ui.MakeLabel("Trạng thái:"));
        _status.DropDownStyle = ComboBoxStyle.DropDownList;
        _status.Width = Ui.Em(this, 13);
        // BindGrid matches these exact strings in its status switch, so renaming an entry here
        // without changing it there makes that filter show all orders.
        _status.Items.AddRange(new object[] { "Tất cả", "Đang hoạt động", "Đang xử lý", "Mới", "Hết hạn", "Sắp hết hạn (≤30 ngày)", "Cần xử lý", "Đã hủy" });
        // Index 0 is the no-filter entry.
        _status.SelectedIndex = 0;
        _status.SelectedIndexChanged += (_, _) => BindGrid();
        filter.Controls.Add(_status);
        filter.Controls.Add(Ui.MakeLabel("Khách hàng:"));
        _customer.DropDownStyle = ComboBoxStyle.DropDownList;
        _customer.Width = Ui.Em(this, 16);
        // Items are filled by FillCustomerNamesAsync after each refresh or load.
        _customer.SelectedIndexChanged += (_, _) => BindGrid();
        filter.Controls.Add(_customer);
        top.Controls.Add(filter, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        // The grid allows editing, but AddColumn marks every text column read-only, so only the
        // check column can be edited.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = true;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
        // Row height in Em units, so rows grow with the chosen font size.
        _grid.RowTemplate.Height = Ui.Em(this, 1.9f);
        // RowIndex is -1 for a header double-click, which must not open the detail dialog.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ShowDetail(); };
        // Moving the current row changes SelectedItems when nothing is ticked, so the validation
        // group is checked again.
        _grid.SelectionChanged += (_, _) => CapNhatKhoaDcv();
        _grid.CellFormatting += (_, e) =>
        {
            // Guards formatting calls for the header or for rows outside the bound list.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }
            if (_grid.Rows[e.RowIndex].DataBoundItem is not Row row)
            {
                return;
            }
            // The status cell gets its background from MauTrangThaiO. In other columns, ignored
            // orders are drawn with grey text.
            if (_grid.Columns[e.ColumnIndex].DataPropertyName == nameof(Row.StatusText))
            {
                e.CellStyle.BackColor = MauTrangThaiO(row.Item);
            }
            else if (row.Item.Ignored)
            {
                e.CellStyle.ForeColor = SystemColors.GrayText;
            }
        };
        // Đánh dấu chọn: một lần bấm là đổi ngay, không để ô ở trạng thái đang sửa.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                // Committing at once makes CellValueChanged fire on the click itself, not only
                // when the user leaves the cell.
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Only edits in the check column count; the other columns are read-only anyway.
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].DataPropertyName != nameof(Row.Chon))
            {
                return;
            }
            if (_grid.Rows[e.RowIndex].DataBoundItem is not Row row)
            {
                return;
            }
            // Mirrors the tick into _daChon. BindGrid rebuilds Row objects from that set, so this
            // is what survives a redraw.
            if (row.Chon)
            {
                _daChon.Add(row.Item.OrderId);
            }
            else
            {
                _daChon.Remove(row.Item.OrderId);
            }
            CapNhatSoDaChon();
        };
        // The only editable column. It is bound to Row.Chon and has a fixed small share of the
        // width.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "",
            DataPropertyName = nameof(Row.Chon),
            FillWeight = 4,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            Resizable = DataGridViewTriState.False,
        });
        // The third argument is used as FillWeight, so it sets each column's share of the width
        // rather than an absolute size.
        AddColumn("#", nameof(Row.SoThuTu), 4);
        AddColumn("Mã đơn", nameof(Row.OrderId), 10);
        AddColumn("Tên miền", nameof(Row.Domain), 17);
        AddColumn("SAN", nameof(Row.SoTenMien), 5);
        AddColumn("Sản phẩm", nameof(Row.ProductName), 14);
        AddColumn("Khách", nameof(Row.CustomerName), 10);
        AddColumn("Trạng thái", nameof(Row.StatusText), 13);
        AddColumn("Chứng chỉ đến", nameof(Row.ValidTillText), 10);
        AddColumn("Còn", nameof(Row.DaysLeftText), 6);
        AddColumn("Đơn đến", nameof(Row.OrderTillText), 10);
        AddColumn("Cài đặt", nameof(Row.InstallText), 10);
        AddColumn("Cài ở", nameof(Row.InstalledOn), 12);
        AddColumn("Ghi chú", nameof(Row.Note), 18);

        var khungLuoi = new Panel { Dock = DockStyle.Fill };
        khungLuoi.Controls.Add(_grid);

        var legend = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(6, 2, 6, 2) };
        legend.Controls.Add(Ui.MakeLabel("Màu trạng thái:", false, true));
        // Each legend sample uses the same Ui.MauTrangthai colour that MauTrangThaiO gives to
        // plain status cells.
        foreach ((string text, string status) in Ui.ChuThichMau)
        {
            var sample = Ui.MakeLabel("  " + text + "  ");
            sample.BackColor = Ui.MauTrangthai(status);
            sample.BorderStyle = BorderStyle.FixedSingle;
            sample.Margin = new Padding(2, 4, 2, 2);
            legend.Controls.Add(sample);
        }
        legend.Controls.Add(Ui.MakeLabel("Đơn cần xử lý (chờ xác thực, chứng chỉ cũ, sắp hết hạn) được tô đè lên màu trạng thái.", false, true));
        khungLuoi.Controls.Add(legend);
        top.Controls.Add(khungLuoi, 0, 2);

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = SystemColors.Control;
        _log.IntegralHeight = false;
        main.Controls.Add(_log, 0, 0);

        var strip = new StatusStrip { SizingGrip = true };
        // Temporary account text. RefreshAsync replaces it with account details or, in PIN mode,
        // with the loaded orders.
        _statusAccount.Text = _cfg.DungPinDon
            ? $"Chế độ mã PIN — {_cfg.OrderPins.Count} đơn được khai"
            : "Chưa đăng nhập API";
        _statusService.Text = "Dịch vụ nền: đang kiểm tra…";
        _statusScan.Text = "";
        _statusAccount.Spring = false;
        // The scan label springs to take the remaining strip width, so long refresh notes fit.
        _statusScan.Spring = true;
        _statusScan.TextAlign = ContentAlignment.MiddleLeft;
        strip.Items.AddRange(new ToolStripItem[]
        {
            _statusAccount, new ToolStripSeparator(),
            _statusService, new ToolStripSeparator(),
            _statusChon, new ToolStripSeparator(),
            _statusScan,
        });
        main.Controls.Add(strip, 0, 1);
        top.Controls.Add(main, 0, 3);

        Controls.Add(top);
    }

    /// <summary>Nút trên thanh trên cùng.</summary>
    private ToolStripButton Nut(string text, Action onClick, bool dam = false)
    {
        // Text-only toolbar button, registered in _thanhLenh so SetBusy can disable it.
        var nut = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, AutoToolTip = false };
        if (dam)
        {
            // Built from the button's current font, so only the weight changes and the size stays
            // the same.
            nut.Font = new Font(nut.Font, FontStyle.Bold);
        }
        nut.Click += (_, _) => onClick();
        _thanhLenh.Add(nut);
        return nut;
    }

    /// <summary>Nút trên thanh trên cùng cho thao tác bất đồng bộ.</summary>
    private ToolStripButton Nut(string text, Func<Task> onClick, bool dam = false) =>
        Nut(text, () => { _ = onClick(); }, dam);

    /// <summary>
    /// Drop-down with one menu item per (label, action) pair. Only the drop-down itself is
    /// registered in _thanhLenh, and disabling it closes off all its items.
    /// </summary>
    private ToolStripDropDownButton Nhom(string text, params (string Muc, Action Lam)[] lenh)
    {
        var nhom = new ToolStripDropDownButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, AutoToolTip = false };
        foreach ((string muc, Action lam) in lenh)
        {
            var item = new ToolStripMenuItem(muc);
            item.Click += (_, _) => lam();
            nhom.DropDownItems.Add(item);
        }
        _thanhLenh.Add(nhom);
        return nhom;
    }

    /// <summary>
    /// Makes a form button through Ui.MakeButton and registers it in _actionButtons for SetBusy.
    /// </summary>
    private Button Act(string text, Action onClick, bool primary = false)
    {
        Button b = Ui.MakeButton(text, (_, _) => onClick(), primary);
        _actionButtons.Add(b);
        return b;
    }

    /// <summary>
    /// Same as the synchronous overload, but the click handler awaits the task.
    /// </summary>
    private Button Act(string text, Func<Task> onClick, bool primary = false)
    {
        Button b = Ui.MakeButton(text, async (_, _) => await onClick(), primary);
        _actionButtons.Add(b);
        return b;
    }

    /// <summary>
    /// Adds a read-only text column. Its Name and DataPropertyName are both set to the Row property
    /// name, and header clicks sort it automatically.
    /// </summary>
    private void AddColumn(string header, string prop, int widthEm)
    {
        var column = new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            Name = prop,
            ReadOnly = true,
            DataPropertyName = prop,
            SortMode = DataGridViewColumnSortMode.Automatic,
            FillWeight = widthEm,
        };
        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Columns.Add(column);
    }

    /// <summary>Vẽ lại lưới từ bộ nhớ lọc sẵn (không gửi mạng).</summary>
    private void BindGrid()
    {
        // Works from memory only. It chains the local-only, search, customer and status filters,
        // sorts, wraps each item in a Row and swaps in a new data source.
        string search = _search.Text.Trim().ToLowerInvariant();
        string customer = _customer.SelectedItem as string ?? "";

        IEnumerable<AgentItem> list = _engine.Items;
        if (_onlyLocal.Checked)
        {
            list = list.Where(i => i.OnThisServer);
        }
        if (search.Length > 0)
        {
            // The search text covers domain, OrderId, product and every SAN, all lower-cased in
            // invariant culture, so a term that matches only an extra SAN name still finds the
            // order.
            list = list.Where(i => (i.Domain + " " + i.OrderId + " " + i.ProductName + " " + string.Join(" ", i.San))
                .ToLowerInvariant().Contains(search));
        }
        if (customer.Length > 0 && customer != "Tất cả")
        {
            // Combo entries look like "12 · label", or just "12" when no label is known. Splitting
            // on '·' leaves "12", which is compared with the numeric customer id as text.
            string idChon = customer.Split('·')[0].Trim();
            list = list.Where(i => i.Customer.ToString() == idChon);
        }
        // Status codes are grouped per entry. For "Hết hạn", a missing DaysLeft counts as 1, so
        // such orders match only by status "expired". For the 30-day entry, a null DaysLeft never
        // matches the range pattern. "Cần xử lý" takes manual DCV, failed install or any recorded
        // error.
        list = _status.SelectedItem as string switch
        {
            // Đơn đang dùng có trạng thái "active" hoặc "issued".
            "Đang hoạt động" => list.Where(i => i.Status is "active" or "issued" && i.ConHan),
            "Đang xử lý" => list.Where(i => i.Status is "processing" or "pending"),
            "Mới" => list.Where(i => i.Status is "new" or "incomplete"),
            "Hết hạn" => list.Where(i => i.Status == "expired" || (i.DaysLeft ?? 1) < 0),
            "Sắp hết hạn (≤30 ngày)" => list.Where(i => i.DaysLeft is >= 0 and <= 30),
            "Cần xử lý" => list.Where(i => i.NeedsManualDcv || i.Install == InstallState.Failed || !string.IsNullOrWhiteSpace(i.LastError)),
            "Đã hủy" => list.Where(i => i.Status is "cancelled" or "rejected" or "refunded"),
            _ => list,
        };

        // Đơn bỏ qua xuống cuối, đơn mới hơn (Order lớn hơn) lên đầu; cột # luôn đánh lại từ 1.
        List<Row> rows = list
            .OrderBy(i => i.Ignored)
            .ThenByDescending(i => i.Order)
            .ThenByDescending(i => i.OrderId)
            .Select((i, vt) => new Row
            {
                Item = i,
                Chon = _daChon.Contains(i.OrderId),
                SoThuTu = vt + 1,
            })
            .ToList();
        // Before this, ignored orders are sorted last, then newer Order values first, with OrderId
        // breaking ties. SoThuTu comes from the position after sorting, so it restarts at 1 on
        // every bind.
        _grid.DataSource = new BindingSource { DataSource = rows };
        // Refreshes the tick count, which also re-evaluates the validation group for the new rows.
        CapNhatSoDaChon();
        _statusScan.Text = $"{rows.Count} đơn hiển thị · {_ghiChuCapNhat}";
    }

    /// <summary>
    /// Colour priority: ignored, then already expired, then manual DCV, then failed install, then
    /// 10 days or fewer, then plain status colour. A row with 5 days left that also needs manual
    /// DCV gets the DCV colour. A missing DaysLeft is taken as 999 and never matches the 10-day
    /// pattern.
    /// </summary>
    private static Color MauTrangThaiO(AgentItem it)
    {
        if (it.Ignored)
        {
            return SystemColors.Control;
        }
        if ((it.DaysLeft ?? 999) < 0)
        {
            return Ui.MauTrangthai("expired"); // đã hết hạn
        }
        if (it.NeedsManualDcv)
        {
            return Color.FromArgb(255, 222, 180);
        }
        if (it.Install == InstallState.Failed)
        {
            return Color.FromArgb(255, 214, 214);
        }
        // Sắp hết hạn (≤10 ngày): vàng.
        if (it.DaysLeft is <= 10)
        {
            return Color.FromArgb(255, 236, 186);
        }
        return Ui.MauTrangthai(it.Status);
    }

    /// <summary>Mục nào chọn cũng là đơn đã cấp rồi thì không còn ý nghĩa để Xác thực tên miền, khoá nhóm đó lại.</summary>
    private void CapNhatKhoaDcv()
    {
        // The group field is null until BuildUi has created it.
        if (_nhomDcv == null)
        {
            return;
        }
        // Enabled when nothing is selected, or when any selected order awaits reissue or has a
        // status outside the issued and closed set. An "active" order plus a "processing" one
        // leaves it enabled; two "active" orders disable it.
        List<AgentItem> chon = SelectedItems();
        // Đơn đang chờ cấp lại vẫn cần xác thực, kể cả khi trạng thái còn báo đã cấp.
        bool choXacThuc = chon.Count == 0 || chon.Any(i => i.ReissuePending
            || i.Status is not ("active" or "issued" or "expired" or "cancelled" or "revoked"));
        _nhomDcv.Enabled = choXacThuc;
        _nhomDcv.ToolTipText = choXacThuc ? ""
            : "Đơn đã được cấp chứng chỉ nên không còn bước xác thực tên miền.";
        // The tooltip appears only while the group is disabled, to say why.
        _nhomDcv.AutoToolTip = !choXacThuc; // tô tối đã nói rõ, không chồng chú thích lên đó mà che mất
    }

    /// <summary>Cập nhật số đơn đã đánh dấu trên thanh trạng thái.</summary>
    private void CapNhatSoDaChon()
    {
        // Ticks change what SelectedItems returns, so the validation group is re-evaluated along
        // with the counter.
        CapNhatKhoaDcv();
        _statusChon.Text = _daChon.Count > 0
            ? $"Đã chọn {_daChon.Count} đơn"
            : "Chưa chọn đơn nào — thao tác sẽ áp dụng cho dòng đang đứng";
    }

    /// <summary>Đơn muốn thao tác: mục đã chọn, bằng không thì dòng hiện tại.</summary>
    private List<AgentItem> SelectedItems()
    {
        // Searches all engine items, not the grid rows, so a ticked order hidden by the current
        // filter is still acted on.
        var list = _engine.Items.Where(i => _daChon.Contains(i.OrderId)).ToList(); // cả đơn đã đánh dấu nhưng đang bị lọc ẩn
        if (list.Count > 0)
        {
            return list; // đã đánh dấu thì cứ thao tác trên ĐÚNG các đơn đó bất kể dòng đang đứng là ai
        }
        // With no ticks, the current grid row is the target. With neither a tick nor a current row
        // the list is empty, and callers warn the user.
        if (_grid.CurrentRow?.DataBoundItem is Row current)
        {
            return [current.Item];
        }
        return [];
    }

    // ----- thao tác -----

    private async Task FirstLoadAsync()
    {
        // Vẽ ngay từ dữ liệu đã nhớ trên ổ đĩa để xem và thao tác được trong lúc hỏi máy chủ bản mới.
        if (_engine.DaNapTuCache)
        {
            // On a cached start, names saved by GhiTenKhach are loaded first, so the grid shows
            // customer names before any network call.
            foreach ((int id, string ten) in _engine.TenKhachDaNho)
            {
                _tenKhach[id] = ten;
            }
            foreach (AgentItem item in _engine.Items)
            {
                if (string.IsNullOrEmpty(item.CustomerName))
                {
                    // Falls back to the numeric customer id when no remembered name exists.
                    item.CustomerName = _tenKhach.TryGetValue(item.Customer, out string? t) ? t : item.Customer.ToString();
                }
            }
            // Cached data is shown at once, with the time of the last scan in the note, while the
            // server refresh below is still running.
            _ghiChuCapNhat = $"dữ liệu đã nhớ lúc {_engine.QuetLanCuoi:dd/MM HH:mm} · đang kiểm tra bản mới…";
            BindGrid();
        }
        // Asks the background service over IPC whether it is running; the status strip shows the
        // answer.
        _statusService.Text = await IpcProtocol.IsServiceAliveAsync()
            ? "Dịch vụ nền: đang chạy"
            : "Dịch vụ nền: chưa chạy (vào Cấu hình → Dịch vụ nền để cài)";

        // Chưa có khoá API thì mời nhập luôn. Chạy bằng mã PIN thì khỏi.
        if (string.IsNullOrWhiteSpace(_cfg.ApiKey) && !_cfg.DungPinDon)
        {
            // With no API key and no PIN mode, the refresh is skipped. OpenSettings then triggers
            // a refresh only if the dialog is confirmed.
            Ui.Info("Chào bạn! Hãy nhập API key của tài khoản SeldaDex trong Cấu hình để bắt đầu.\n\nMáy chỉ lo một đơn thì dán link hoặc mã PIN của đơn đó cũng được.");
            OpenSettings();
            return;
        }

        await RefreshAsync();
        // Focus failures are ignored; they do not affect loading.
        try { _grid.Select(); } catch { } // đưa tiêu điểm vào lưới

        // Only one startup switch takes effect, in this order: settings, purchase, then the detail
        // of a named order.
        if (Program.MoCaiDat)
        {
            OpenSettings();
        }
        else if (Program.MoMua)
        {
            OpenPurchase();
        }
        else if (!string.IsNullOrWhiteSpace(Program.MoChiTiet))
        {
            // Mở thẳng chi tiết đơn được chỉ định khi khởi động.
            AgentItem? it = _engine.Items.FirstOrDefault(i => i.OrderId.Equals(Program.MoChiTiet, StringComparison.OrdinalIgnoreCase))
                            ?? _engine.Items.FirstOrDefault(i => i.Domain.Equals(Program.MoChiTiet, StringComparison.OrdinalIgnoreCase));
            // The startup argument is matched first as an OrderId and then as a domain, both
            // without regard to case.
            if (it != null)
            {
                // Fetches fresh data for the order first. A failure is ignored, and the dialog
                // opens with whatever data is already loaded.
                try { await _engine.RefreshItemAsync(it.OrderId); } catch { }
                using var form = new OrderDetailForm(it, _engine, _cfg);
                form.ShowDialog(this);
            }
            else
            {
                Ui.Warn($"Không tìm thấy đơn {Program.MoChiTiet} trong danh sách.");
            }
        }
    }

    /// <summary>
    /// Lấy đơn mới từ máy chủ, và đồng thời kéo lại tên miền, trạng thái, hết hạn, ghi chú của các đơn đã thấy là bị
    /// tác động.
    /// </summary>
    private async Task RefreshAsync(bool taiLaiTatCa = false)
    {
        await RunBusyAsync(taiLaiTatCa ? "Đang tải lại toàn bộ…" : "Đang cập nhật dữ liệu mới…", async ct =>
        {
            _engine.Api.XoaNhoTam(null);
            if (taiLaiTatCa)
            {
                // Clears the engine cache and the name map, so FillCustomerNamesAsync below
                // downloads the customer list again.
                _engine.XoaCache();
                _tenKhach.Clear();
            }
            await _engine.RefreshAsync(ct);
            await FillCustomerNamesAsync(ct);
            // If the loaded list has orders but none is on this server, the local-only filter
            // would show an empty grid. Unticking it fires CheckedChanged, which rebinds.
            if (_onlyLocal.Checked && _engine.Items.Count > 0 && !_engine.Items.Any(i => i.OnThisServer))
            {
                _onlyLocal.Checked = false;
                AppLog.Info("Không thấy site nào trên máy khớp với các đơn, đã bỏ lọc \"chỉ tên miền có trên máy này\".", "gui");
            }
            // Read before CapNhatDonDoiAsync. The note then reports both how many orders changed
            // and how many were reloaded.
            int soDoi = _engine.DonVuaDoi.Count;
            int daCapNhat = await _engine.CapNhatDonDoiAsync(taiLaiTatCa ? 400 : 0, ct);
            // At most 60 orders per refresh are sent for details: orders on this server, not
            // ignored, and still lacking details. The rest are picked up by later refreshes.
            List<string> thieuChiTiet = _engine.Items
                .Where(i => i.OnThisServer && !i.Ignored && !i.DaCoChiTiet)
                .Select(i => i.OrderId)
                .Take(60)
                .ToList();
            if (thieuChiTiet.Count > 0)
            {
                await _engine.TaiChiTietAsync(thieuChiTiet, ct);
            }
            AccountInfo? me = _engine.Account;
            if (me == null && _cfg.DungPinDon)
            {
                IReadOnlyList<AgentItem> donPin = _engine.Items;
                // PIN-mode label: one order shows its id and domain, several show the count and
                // the first three domains followed by "…", and none falls back to the count of
                // configured PINs.
                _statusAccount.Text = donPin.Count == 1
                    ? $"Chế độ mã PIN · đơn {donPin[0].OrderId} · {donPin[0].Domain}"
                    : donPin.Count > 1
                        ? $"Chế độ mã PIN · {donPin.Count} đơn · {string.Join(", ", donPin.Take(3).Select(x => x.Domain))}"
                          + (donPin.Count > 3 ? "…" : "")
                        : $"Chế độ mã PIN — {_cfg.OrderPins.Count} đơn được khai";
            }
            else if (me != null)
            {
                // Balance uses N0 grouping, and the sub-account count is added only for agent
                // accounts.
                _statusAccount.Text = $"{me.Name} ({me.Email}) · {me.GroupName} · số dư {me.Balance:N0}đ"
                                      + (me.IsAgent ? $" · {me.Customers.Count} tài khoản con" : "");
            }
            CapNhatNutTaiThem();
            int chuaChiTiet = _engine.DonChuaCoChiTiet.Count;
            // The "loaded/total" part appears only while orders remain on the server. The time,
            // change summary and pending-detail count are always built from this refresh.
            _ghiChuCapNhat = (_engine.ConDonChuaTai ? $"đã tải {_engine.Items.Count}/{_engine.TongDonMayChu} đơn · " : "")
                             + $"cập nhật {DateTime.Now:HH:mm:ss} · "
                             + (soDoi > 0 ? $"{soDoi} đơn có thay đổi, đã tải lại {daCapNhat}" : "không có thay đổi mới")
                             + (chuaChiTiet > 0 ? $" · {chuaChiTiet} đơn chưa lấy chi tiết (lấy dần khi cần)" : "");
        });
    }

    /// <summary>Kéo thêm một trang danh sách từ máy chủ, không kéo lại mấy nghìn đơn đã lấy (tốn thời gian, không tải về máy nặng hơn).</summary>
    private async Task TaiThemAsync()
    {
        await RunBusyAsync("Đang tải thêm đơn…", async ct =>
        {
            // Requests one more page, so orders already loaded are not fetched again.
            await _engine.TaiThemTrangAsync(1, ct);
            await FillCustomerNamesAsync(ct);
            _ghiChuCapNhat = $"đã tải {_engine.Items.Count}/{_engine.TongDonMayChu} đơn";
        });
        // Runs after the busy run even when it failed, so the button always reflects the current
        // counts.
        CapNhatNutTaiThem();
    }

    /// <summary>
    /// Ẩn nút khi đã tải đủ, và ghi số đơn chưa tải lên nhãn nút để người dùng biết máy chủ còn bao nhiêu.
    /// </summary>
    private void CapNhatNutTaiThem()
    {
        if (_nutTaiThem == null)
        {
            return;
        }
        // With 350 orders on the server and 100 loaded, du is 250 and the label reads "(250 chưa
        // tải)". When du is zero or less, the button is hidden.
        int du = _engine.TongDonMayChu - _engine.Items.Count;
        _nutTaiThem.Visible = _engine.ConDonChuaTai && du > 0;
        _nutTaiThem.Text = du > 0 ? $"Tải thêm đơn ({du} chưa tải)" : "Tải thêm đơn";
        _nutTaiThem.ToolTipText = "Máy chủ chỉ cho lấy 100 đơn mỗi lượt. Gõ vào ô Tìm sẽ tìm cả đơn chưa tải.";
        _nutTaiThem.AutoToolTip = true;
    }

    private async Task FillCustomerNamesAsync(CancellationToken ct)
    {
        // The customer list is fetched only while the map is empty, which is once per session
        // unless a full reload clears it.
        if (_tenKhach.Count == 0)
        {
            try
            {
                List<CustomerInfo> customers = await _engine.Api.GetCustomersAsync(ct);
                foreach (CustomerInfo customer in customers)
                {
                    _tenKhach[customer.Id] = customer.Label;
                }
                // Saves the names through the engine, so the next cached start can show them
                // without a network call.
                _engine.GhiTenKhach(_tenKhach); // lưu lại để lần sau mở phần mềm còn tên mà vẽ
            }
            catch (Exception ex)
            {
                // On failure, names fall back to ids below, and the refresh continues.
                AppLog.Debug($"Không lấy được danh sách khách hàng: {ex.Message}", "gui");
            }
        }
        AccountInfo? me = _engine.Account;
        foreach (AgentItem item in _engine.Items)
        {
            // Name lookup order: a known label, then "(của tôi)" when the id equals the account's
            // own id, then the numeric id.
            item.CustomerName = _tenKhach.TryGetValue(item.Customer, out string? name)
                ? name
                : (me != null && item.Customer == me.Id) ? "(của tôi)" : item.Customer.ToString();
        }
        // The combo lists each distinct positive customer id among loaded orders, in ascending
        // order, after the "all" entry.
        List<int> ids = _engine.Items.Select(i => i.Customer).Distinct().Where(i => i > 0).OrderBy(i => i).ToList();
        var entries = new List<string> { "Tất cả" };
        entries.AddRange(ids.Select(id => _tenKhach.TryGetValue(id, out string? name) ? $"{id} · {name}" : id.ToString()));
        string? previous = _customer.SelectedItem as string;
        _customer.Items.Clear();
        _customer.Items.AddRange(entries.Cast<object>().ToArray());
        // Keeps the user's previous choice when it still exists. Otherwise it falls back to the
        // "all" entry, so a vanished customer does not leave the grid empty.
        _customer.SelectedItem = previous != null && entries.Contains(previous) ? previous : "Tất cả";
    }

    private async Task RunDailyAsync()
    {
        // The daily run acts on every managed order, so it asks for confirmation first.
        if (!Ui.Confirm("Chạy ngay toàn bộ kiểm tra hàng ngày (cấp lại, xác thực, cài đặt) cho các đơn đang quản lý?"))
        {
            return;
        }
        await RunBusyAsync("Đang chạy kiểm tra hàng ngày…", async ct => await _engine.RunDailyAsync(ct));
    }

    /// <summary>
    /// Runs one install-type action per selected order after a confirmation, logs each result, and
    /// refreshes the engine at the end.
    /// </summary>
    private async Task SelectedAsync(string what, Func<string, Task<InstallResult>> action)
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        if (!Ui.Confirm($"Thực hiện {what} cho {items.Count} đơn đã chọn?"))
        {
            return;
        }
        await RunBusyAsync($"Đang {what}…", async ct =>
        {
            foreach (AgentItem item in items)
            {
                // Cancellation is checked between orders, so a new busy run or closing the form
                // stops before the next one.
                ct.ThrowIfCancellationRequested();
                InstallResult result = await action(item.OrderId);
                AppLog.Info($"[{item.OrderId}] {what}: {result.Message}", "gui");
            }
            await _engine.RefreshAsync(ct);
        });
    }

    private async Task ReissueSelectedAsync()
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        // The dialog is filled from the first selected order, and its choices are then applied to
        // all selected orders.
        using var dialog = new ReissueForm(items[0], _cfg, _engine);
        if (items.Count > 1)
        {
            dialog.Text = $"Gửi cấp lại — {items.Count} đơn đã chọn"; // người bấm cần biết câu hỏi áp cho mấy đơn
        }
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Dialog values are read here, before the background loop, while the dialog is still in
        // scope and closed.
        string method = dialog.PhuongThuc; // chốt trước khi chạy nền
        string email = dialog.EmailXacThuc; // địa chỉ chọn cho tên miền của đơn đầu
        await RunBusyAsync("Đang gửi cấp lại…", async ct =>
        {
            foreach (AgentItem item in items)
            {
                ct.ThrowIfCancellationRequested();
                // When a new key is requested, each order gets its own CSR built with the dialog's
                // key size and save folder. Otherwise the empty string is passed. A null from
                // TaoCsrCho becomes a null CSR.
                string? csr = dialog.TaoKhoaMoi
                    ? ReissueForm.TaoCsrCho(item, dialog.KichThuocKhoa, dialog.ThuMucLuu, _cfg.Current.Cert.Csr)?.CsrPem
                    : "";
                // The chosen validation email goes only with the first order; the others get null.
                InstallResult result = await _engine.ReissueAsync(item.OrderId, method, csr, item == items[0] ? email : null, ct);
                AppLog.Info($"[{item.OrderId}] Cấp lại: {result.Message}", "gui");
            }
            await _engine.RefreshAsync(ct);
        });
        // Checked against the selection after the engine refresh. ShowManual then opens
        // instructions for the first selected order.
        if (SelectedItems().FirstOrDefault(i => i.NeedsManualDcv) != null)
        {
            ShowManual();
        }
    }

    private async Task ValidateSelectedAsync()
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        await RunBusyAsync("Đang xác thực tên miền…", async ct =>
        {
            foreach (AgentItem item in items)
            {
                // Each order is validated in turn and its message is logged. The engine refresh
                // afterwards updates NeedsManualDcv for the check below.
                DcvActionResult result = await _engine.ValidateAsync(item.OrderId, ct);
                AppLog.Info($"[{item.OrderId}] Xác thực: {result.Message}", "gui");
            }
            await _engine.RefreshAsync(ct);
        });
        // After validation, the manual instructions open if any selected order still needs manual
        // DCV.
        if (SelectedItems().FirstOrDefault(i => i.NeedsManualDcv) != null)
        {
            ShowManual();
        }
    }

    /// <summary>
    /// Đối chiếu giá trị lưu với giá trị nhà cung cấp trả, rồi mới quyết gửi kiểm tra.
    /// </summary>
    private async Task RecheckSelectedAsync()
    {
        // Works in two busy runs: first it compares stored validation values with the provider's,
        // then it sends the recheck only if every value matches or the user agrees.
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        var report = new StringBuilder();
        var chuaDat = new List<string>();
        await RunBusyAsync("Đang đối chiếu giá trị xác thực…", async ct =>
        {
            foreach (AgentItem item in items)
            {
                ct.ThrowIfCancellationRequested();
                // Each comparison result adds a ✓ or ✗ line to the report, and each mismatch is
                // also added to chuaDat for the prompt.
                List<DcvCalculator.KetQuaDoiChieu> kq = await _engine.DoiChieuXacThucAsync(item.OrderId, ct: ct);
                report.AppendLine($"{item.Domain}:");
                if (kq.Count == 0)
                {
                    report.AppendLine("  (đơn không có giá trị xác thực để đối chiếu)");
                }
                foreach (DcvCalculator.KetQuaDoiChieu k in kq)
                {
                    report.AppendLine($"  {(k.Khop ? "✓" : "✗")} {k.Domain} · {k.PhuongThuc}: {k.ChiTiet}");
                    if (!k.Khop)
                    {
                        chuaDat.Add($"{k.Domain} ({k.PhuongThuc})");
                    }
                }
                report.AppendLine();
            }
        });
        // The prompt lists at most six mismatches. With nine, it shows six and then "… và 3 mục
        // nữa". Declining shows the comparison report and stops; with no mismatches there is no
        // prompt.
        if (chuaDat.Count > 0
            && !Ui.Confirm("Có giá trị chưa khớp:\n\n  " + string.Join("\n  ", chuaDat.Take(6))
                         + (chuaDat.Count > 6 ? $"\n  … và {chuaDat.Count - 6} mục nữa" : "")
                         + "\n\nGửi kiểm tra lúc này nhà cung cấp nhiều khả năng báo thất bại. Vẫn gửi?"))
        {
            using var bao = new TextReportForm("Đối chiếu giá trị xác thực", report.ToString(), _cfg);
            bao.ShowDialog(this);
            return;
        }
        // Results of the send are appended to the same report, after the comparison lines.
        await RunBusyAsync("Đang gửi kiểm tra tới nhà cung cấp…", async ct =>
        {
            foreach (AgentItem item in items)
            {
                ct.ThrowIfCancellationRequested();
                DcvActionResult result = await _engine.RecheckAsync(item.OrderId, ct);
                report.AppendLine($"Gửi kiểm tra {item.Domain}:").AppendLine(result.Message).AppendLine();
                AppLog.Info($"[{item.OrderId}] Gửi kiểm tra: {result.Message.Replace("\n", " · ")}", "gui");
            }
            await _engine.RefreshAsync(ct);
        });
        // The final dialog shows both the comparison and the send results.
        using var form = new TextReportForm("Kết quả gửi kiểm tra", report.ToString(), _cfg);
        form.ShowDialog(this);
    }

    private void ShowManual()
    {
        AgentItem? item = SelectedItems().FirstOrDefault();
        if (item == null)
        {
            Ui.Warn("Hãy chọn một dòng.");
            return;
        }
        // Instructions come from the saved order state. When none are stored, a hint to run
        // validation is shown instead.
        OrderState state = _state.Current.Get(item.OrderId);
        string text = string.IsNullOrWhiteSpace(state.ManualInstructions)
            ? "Đơn này chưa có hướng dẫn xác thực thủ công. Bấm \"Xác thực\" để app lấy giá trị mới nhất từ nhà cung cấp."
            : state.ManualInstructions;
        using var form = new ManualDcvForm(item, text, _engine);
        form.ShowDialog(this);
    }

    private void ToggleIgnore()
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        // Each order is flipped on its own, so a mixed selection swaps ignored and managed orders.
        foreach (AgentItem item in items)
        {
            _engine.SetIgnored(item.OrderId, !item.Ignored);
        }
        // Rebinding moves newly ignored orders to the bottom and greys them.
        BindGrid();
    }

    private async Task TestSelectedAsync()
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        var report = new StringBuilder();
        await RunBusyAsync("Đang kiểm tra TLS…", async ct =>
        {
            // Only the first five selected orders are tested in one run.
            foreach (AgentItem item in items.Take(5))
            {
                foreach (TlsTestResult tls in await _engine.TestAsync(item.OrderId, ct))
                {
                    report.AppendLine(tls.Summary()).AppendLine();
                    AppLog.Info($"[{item.OrderId}] Kiểm tra {tls.Host}: {(tls.Ok ? "đạt" : "chưa đạt")}", "gui");
                }
            }
        });
        // An empty report, whether there were no hosts or the run failed, gives a warning instead
        // of an empty dialog.
        if (report.Length == 0)
        {
            Ui.Warn("Không có tên miền nào để kiểm tra.");
            return;
        }
        using var form = new TextReportForm("Kết quả kiểm tra TLS", report.ToString(), _cfg);
        form.ShowDialog(this);
    }

    private void SetSchedule()
    {
        List<AgentItem> items = SelectedItems();
        if (items.Count == 0)
        {
            Ui.Warn("Hãy chọn ít nhất một dòng.");
            return;
        }
        OrderState current = _state.Current.Get(items[0].OrderId);
        // Pre-filled with the first order's override values, and applied to every selected order
        // on OK.
        using var dialog = new ReissueScheduleForm(_cfg, current.ReissueDaysBeforeOverride, current.ReissueEveryDaysOverride);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (AgentItem item in items)
        {
            _engine.SetReissueSchedule(item.OrderId, dialog.DaysBefore, dialog.EveryDays);
        }
        // An EveryDays value of zero or less is left out of the log text.
        AppLog.Info($"Đã đặt lịch cấp lại cho {items.Count} đơn: trước hạn {dialog.DaysBefore} ngày"
                    + (dialog.EveryDays > 0 ? $", định kỳ {dialog.EveryDays} ngày" : "") + ".", "gui");
        // Rebinds so the Note column shows the new planned reissue date.
        BindGrid();
    }

    private void ShowDetail()
    {
        // Detail, install check and version commands all act only on the first selected order.
        AgentItem? item = SelectedItems().FirstOrDefault();
        if (item == null)
        {
            Ui.Warn("Hãy chọn một đơn.");
            return;
        }
        using var form = new OrderDetailForm(item, _engine, _cfg);
        form.ShowDialog(this);
    }

    private void KiemTraCaiDat()
    {
        AgentItem? it = SelectedItems().FirstOrDefault();
        if (it == null)
        {
            Ui.Warn("Hãy chọn một đơn.");
            return;
        }
        using var f = new KiemTraCaiDatForm(it, _engine, _cfg);
        f.ShowDialog(this);
    }

    private void ShowVersions()
    {
        AgentItem? it = SelectedItems().FirstOrDefault();
        if (it == null)
        {
            Ui.Warn("Hãy chọn một đơn.");
            return;
        }
        using var f = new CertVersionsForm(it, _engine, _cfg);
        f.ShowDialog(this);
    }

    private void MoPhamVi()
    {
        using var f = new PhamViForm(_engine, _cfg);
        if (f.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _engine.XoaCache();            // cache cũ phạm vi cũ, bắt buộc tải lại từ máy chủ theo phạm vi mới
        // The refresh runs without awaiting; RunBusyAsync reports its errors.
        _ = RefreshAsync();
    }

    private void OpenPurchase()
    {
        using var form = new PurchaseForm(_engine, _cfg);
        // Refreshes only after a confirmed purchase, so a new order shows up.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            _ = RefreshAsync();
        }
    }

    private void OpenRootCa()
    {
        using var form = new RootCaForm(_cfg);
        form.ShowDialog(this);
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_cfg, _engine);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            // Tells the background service over IPC to reload its config. The request is not
            // awaited, so an absent service does not block the form.
            _ = IpcProtocol.SendAsync(new IpcRequest("RELOAD", null));
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Runs one unit of long work with the toolbar disabled and a wait cursor. The status text
    /// shows what is running.
    /// </summary>
    private async Task RunBusyAsync(string what, Func<CancellationToken, Task> work)
    {
        // Starting new work cancels the previous run's token, so at most one run keeps going past
        // its next cancellation check.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        SetBusy(true, what);
        try
        {
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // bỏ qua
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception and shown to the user, and does not
            // leave the form busy.
            AppLog.Error($"{what} thất bại", ex, "gui");
            Ui.Warn(ex.Message);
        }
        finally
        {
            // Always re-enables the controls and rebinds. BindGrid also rewrites the scan label
            // with the row count and note, replacing the busy text.
            SetBusy(false, "");
            BindGrid(); // giữ lại tích chọn (OrderId)
        }
    }

    /// <summary>
    /// Toggles every Act button and toolbar item together. The scan label is set only when entering
    /// the busy state.
    /// </summary>
    private void SetBusy(bool busy, string what)
    {
        foreach (Button b in _actionButtons)
        {
            b.Enabled = !busy;
        }
        foreach (ToolStripItem item in _thanhLenh)
        {
            item.Enabled = !busy;
        }
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        if (busy)
        {
            _statusScan.Text = what;
        }
    }

    /// <summary>
    /// Engine progress messages go straight to the log list at any level, unlike AppLog entries.
    /// </summary>
    private void OnProgress(string message) => AddLog(message);

    private void OnLogEntry(LogEntry e)
    {
        // Khung nhật ký chỉ hiện cảnh báo/lỗi, còn thông tin hằng ngày thì giữ trong file, không dồn đầy khung nhìn.
        if (e.Level >= LogLevel.Warn)
        {
            AddLog($"{e.Time:HH:mm:ss} {e.Message}");
        }
    }

    private void AddLog(string line)
    {
        // Log entries can arrive after the form is closed; they are dropped.
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            // Calls from other threads are re-posted to the UI thread. If posting fails, for
            // example because the window handle is gone, the line is dropped.
            try { BeginInvoke(() => AddLog(line)); } catch { }
            return;
        }
        // Newest line first, and the list keeps at most 300 lines by removing the oldest from the
        // end.
        _log.Items.Insert(0, line);
        while (_log.Items.Count > 300)
        {
            _log.Items.RemoveAt(_log.Items.Count - 1);
        }
    }

    /// <summary>
    /// Grid row wrapper around an AgentItem. Its property names are the DataPropertyName values set
    /// in BuildUi, and it turns raw values into display text.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Always set by BindGrid's object initializer.
        /// </summary>
        public AgentItem Item { get; init; } = null!;
        /// <summary>Ô đánh dấu chọn trên lưới, người dùng tick thì ghi vào đây (OrderId giữ trong bảng chọn bên trên).</summary>
        public bool Chon { get; set; }
        /// <summary>Số thứ tự trên lưới hiện tại, tính ở BindGrid, CHẠY LỌC thì đánh lại từ 1 thay vì giữ số cũ.</summary>
        public int SoThuTu { get; set; }
        public string OrderId => Item.OrderId;
        /// <summary>
        /// Shows the main domain, plus a count of the other SANs. Three SANs give "(+2)", and one
        /// or none gives no suffix.
        /// </summary>
        public string Domain => Item.Domain + (Item.San.Count > 1 ? $" (+{Item.San.Count - 1})" : "");
        public string ProductName => Item.ProductName;
        /// <summary>Số tên miền (SAN) của đơn, trống khi chưa có.</summary>
        public string SoTenMien => Item.San.Count > 0 ? Item.San.Count.ToString() : "";
        /// <summary>
        /// Falls back to the numeric id while no name has been filled in.
        /// </summary>
        public string CustomerName => Item.CustomerName.Length > 0 ? Item.CustomerName : Item.Customer.ToString();
        public string StatusText => Item.StatusText;
        public string ValidTillText
        {
            get
            {
                // Empty when the certificate end date is unknown.
                return Item.ValidTill?.ToString("dd/MM/yyyy") ?? "";
            }
        }
        public string DaysLeftText
        {
            get
            {
                // A missing day count shows empty, and a negative one shows "hết hạn" instead of
                // the number.
                if (Item.DaysLeft == null)
                {
                    return "";
                }
                return Item.DaysLeft >= 0 ? Item.DaysLeft.ToString()! : "hết hạn";
            }
        }
        /// <summary>Hạn của đơn, kèm số ngày còn lại khi sắp hết.</summary>
        public string OrderTillText
        {
            get
            {
                if (Item.OrderValidTill == null)
                {
                    return "";
                }
                // Whole days between the order date and today. An end date 45 days ahead shows
                // "(45n)", 61 or more days shows no suffix, and a past date shows "(hết)".
                int conLai = (int)Math.Floor((Item.OrderValidTill.Value.Date - DateTime.Today).TotalDays);
                return Item.OrderValidTill.Value.ToString("dd/MM/yyyy")
                       + (conLai < 0 ? " (hết)" : conLai <= 60 ? $" ({conLai}n)" : "");
            }
        }
        public string InstallText => Item.InstallText;
        public string InstalledOn => Item.InstalledOn;

        /// <summary>Kỳ hạn của đơn đã qua.</summary>
        public bool HetKyHan => Item.OrderValidTill is { } ot && ot.Date < DateTime.Today;

        public string Note
        {
            get
            {
                // Only one note is shown, in this order: ignored, manual DCV needed, order term
                // over, last error, then the planned reissue date.
                if (Item.Ignored)
                {
                    return "Đang bỏ qua";
                }
                if (Item.NeedsManualDcv)
                {
                    return "Cần tự xác thực";
                }
                if (HetKyHan)
                {
                    return "Kỳ hạn đơn đã hết — cần gia hạn";
                }
                if (!string.IsNullOrWhiteSpace(Item.LastError))
                {
                    return Item.LastError;
                }
                // Empty when no reissue date is planned.
                return Item.NextReissue.HasValue ? "Cấp lại dự kiến " + Item.NextReissue.Value.ToString("dd/MM/yyyy") : "";
            }
        }
    }
}
