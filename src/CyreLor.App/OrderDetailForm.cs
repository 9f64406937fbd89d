/*
 * Shows one certificate order in a dialog: a header with the domain, a step strip and a status
 * line, a toolbar of order commands, and seven tabs. When the form is shown it first draws
 * whatever the local store holds through VeTuKho, then LoadAsync clears the API cache, fetches the
 * order, its issued versions, per-domain status, validation values and raw log, and redraws every
 * tab. The fields _chitiet, _bans and _nhatKyTho carry the last loaded data between the drawing
 * methods and the commands. Most order-level commands finish by calling LoadAsync so every view
 * reflects the result. Per-domain commands go through ChayAsync, which reloads only the domain
 * grid.
 */
using System.Security.Cryptography.X509Certificates;
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Engine;
using CyreLor.Core.Servers;
using CyreLor.Core.State;

namespace CyreLor.App;

/// <summary>
/// Chi tiết một đơn. Mỗi việc một bảng (Dòng thời gian / Tổng quan / Chứng chỉ đang dùng / Tên miền /
/// Các lần cấp / Giá trị xác thực / Nhật ký). Nút thao tác ở thanh công cụ phía trên.
/// Dữ liệu lấy từ kho trước, API sau.
/// </summary>
public sealed class OrderDetailForm : Form
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    private readonly AgentItem _item;
    /// <summary>
    /// Last order detail, from the store or the API; null until one of them succeeds. TaiChungChiVe
    /// and GuiKiemTraAsync read it instead of fetching again.
    /// </summary>
    private OrderDetail? _chitiet;
    /// <summary>
    /// Issued versions of the order, filled from the store in VeTuKho and replaced in LoadAsync;
    /// the versions grid, the validity bar in VeTongQuan, the timeline and DoiChieuAsync all read
    /// this same list.
    /// </summary>
    private List<CertVersion> _bans = [];
    /// <summary>
    /// Raw log lines from the last LoadAsync (up to 50); the timeline shows only the first 12, and
    /// the list is emptied when fetching fails.
    /// </summary>
    private List<string> _nhatKyTho = [];

    public OrderDetailForm(AgentItem item, AgentEngine engine, ConfigStore cfg)
    {
        _item = item;
        _engine = engine;
        _cfg = cfg;
        Text = $"Chi tiết — {item.Domain} ({item.OrderId})";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Cỡ form theo cỡ chữ
        Size = new(Ui.Em(this, 62), Ui.Em(this, 38));
        MinimumSize = new(Ui.Em(this, 44), Ui.Em(this, 24));

        // ---------- Đầu trang: tên miền lớn + dòng tóm tắt + dòng báo + các bước ----------
        var dau = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 4,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 6, 10, 2),
        };
        // Four auto-sized rows let the header shrink when _dongBao is hidden, so no blank gap
        // stays above the step strip before VeLuong runs.
        for (int i = 0; i < 4; i++) dau.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The title uses the form's own font family at 1.25 times its point size, so it follows
        // the configured base font size set a few lines earlier.
        _tieude.Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.25f, FontStyle.Bold);
        _tieude.Margin = new Padding(0);
        _phude.Margin = new Padding(0, 0, 0, 2);
        _dongBao.AutoSize = true;
        _dongBao.Dock = DockStyle.Top;
        _dongBao.Margin = new Padding(0, 2, 0, 2);
        // Stays hidden until VeLuong fills it; VeLuong always makes it visible again, so it only
        // stays hidden while no order detail has been drawn.
        _dongBao.Visible = false;
        _flow.Height = Ui.Em(this, 5.4f);
        _flow.Dock = DockStyle.Top;
        _flow.Margin = new Padding(0);
        dau.Controls.Add(_tieude, 0, 0);
        dau.Controls.Add(_phude, 0, 1);
        dau.Controls.Add(_dongBao, 0, 2);
        dau.Controls.Add(_flow, 0, 3);
        // Caps the width of the auto-sized status line to the client width minus a margin, with a
        // floor of Ui.Em(this, 20), so long messages wrap instead of widening the form; a maximum
        // height of 0 leaves the height unlimited.
        Resize += (_, _) => _dongBao.MaximumSize = new(Math.Max(Ui.Em(this, 20), ClientSize.Width - Ui.Em(this, 3)), 0);

        // ---------- Thân: mỗi việc một tab ----------
        var tabs = new TabControl { Dock = DockStyle.Fill };
        // ChonTab finds pages by their exact text, so the titles passed to Trang and TrangSan here
        // must stay equal to the strings used in the timeline actions.
        tabs.TabPages.Add(Trang("Dòng thời gian", _dtg));
        tabs.TabPages.Add(Trang("Tổng quan", _tongquan));
        tabs.TabPages.Add(Trang("Chứng chỉ đang dùng", _chungchi));
        tabs.TabPages.Add(TrangSan());
        tabs.TabPages.Add(TrangBan());
        tabs.TabPages.Add(Trang("Giá trị xác thực", _xacthuc));
        tabs.TabPages.Add(Trang("Nhật ký", _nhatky));

        // ---------- Bộ công cụ phía trên ----------
        var nut = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            Padding = new Padding(4, 2, 4, 2),
        };
        // Nut takes an Action, so each async method is started and its Task dropped; any error
        // must be caught inside the method it starts, otherwise it is never observed here.
        nut.Items.Add(Nut("Gửi cấp lại…", () => CapLaiAsync(), dam: true));
        nut.Items.Add(Nut("Cài lại", () => CaiDatAsync()));
        nut.Items.Add(Nut("Tải chứng chỉ về…", TaiChungChiVe));
        nut.Items.Add(new ToolStripSeparator());
        // The three validation commands are kept in _lenhDcv as well as on the toolbar, so
        // KhoaLenhDcv can enable or disable them together with the per-domain buttons.
        _lenhDcv.Add(Nut("Đặt giá trị xác thực", () => DatXacThucAsync()));
        _lenhDcv.Add(Nut("Gửi kiểm tra", () => GuiKiemTraAsync()));
        _lenhDcv.Add(Nut("Hướng dẫn tự xác thực…", MoHuongDan));
        foreach (var lenh in _lenhDcv) nut.Items.Add(lenh);
        nut.Items.Add(new ToolStripSeparator());
        nut.Items.Add(Nut("Kiểm tra cài đặt…", KiemTraCaiDat));
        nut.Items.Add(Nut("Kiểm tra TLS thật", () => KiemTraTlsAsync()));
        nut.Items.Add(Nut("Hỗ trợ / Debug…", () =>
        {
            // The debug dialog is modal and disposed when closed; nothing is reloaded afterwards,
            // so changes made there show only after the next refresh.
            using var f = new DebugForm(_item, _engine, _cfg);
            f.ShowDialog(this);
        }));
        nut.Items.Add(Nut("Lịch cấp lại…", DatLichCapLai));
        nut.Items.Add(Nut("Cập nhật dữ liệu mới", () => LoadAsync()));

        _baoDcv.Dock = DockStyle.Top;
        _baoDcv.Padding = new Padding(8, 2, 8, 4);
        // Hidden by default; KhoaLenhDcv shows it only when it has a reason for the locked
        // validation commands.
        _baoDcv.Visible = false;

        // ---------- Đáy ----------
        var duoi = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        duoi.Controls.Add(Ui.MakeButton("Đóng", (_, _) => Close(), true));

        // WinForms docks controls in reverse order of addition, so the Fill tab control added
        // first gets only the space left by the bottom bar and the top controls, with the toolbar
        // added last ending up uppermost.
        Controls.Add(tabs);
        Controls.Add(duoi);
        Controls.Add(_baoDcv);
        Controls.Add(dau);
        Controls.Add(nut);

        // Vẽ ngay lập tức từ kho rồi đồng bộ server
        Shown += async (_, _) =>
        {
            // Drawing from the store is synchronous and shows data immediately; the awaited
            // LoadAsync then overwrites it with server data, so a slow or failing network still
            // leaves the cached view on screen.
            VeTuKho();
            await LoadAsync();
        };
    }

    private readonly Label _tieude = Ui.MakeLabel("", bold: true), _phude = Ui.MakeLabel("", italic: true);
    private readonly Label _dongBao = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new(8, 4, 8, 4) };
    private readonly FlowStrip _flow = new();
    private readonly BangTrinhBay _tongquan = new(150);
    private readonly BangTrinhBay _chungchi = new(150);
    private readonly BangTrinhBay _xacthuc = new(150);
    private readonly ListBox _nhatky = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly DongThoiGian _dtg = new();
    private readonly DataGridView _banGrid = new();
    private readonly Label _banLoi = Ui.MakeLabel("", italic: true);
    private readonly DataGridView _sanGrid = new();
    private readonly Label _sanTomtat = Ui.MakeLabel("", italic: true);
    private readonly List<ToolStripItem> _lenhDcv = [];
    /// <summary>
    /// Per-domain buttons from the SAN tab; KhoaLenhDcv toggles them together with the toolbar
    /// items in _lenhDcv.
    /// </summary>
    private readonly List<Control> _nutDcv = [];
    private readonly Label _baoDcv = Ui.MakeLabel("", italic: true);

    // ---------------------------------------------------------------- bảng tóm tắt

    private TabPage Trang(string ten, Control c)
    {
        var trang = new TabPage(ten) { Padding = new Padding(2), BackColor = SystemColors.Window };
        trang.Controls.Add(c);
        return trang;
    }

    /// <summary>Bảng từng tên miền + lệnh xử lý từng dòng (kiểm tra, gửi lại, đổi phương thức).</summary>
    private TabPage TrangSan()
    {
        _sanGrid.Dock = DockStyle.Fill;
        _sanGrid.AutoGenerateColumns = false;
        _sanGrid.ReadOnly = true;
        _sanGrid.AllowUserToAddRows = false;
        _sanGrid.RowHeadersVisible = false;
        _sanGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _sanGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _sanGrid.BackgroundColor = SystemColors.Window;
        _sanGrid.BorderStyle = BorderStyle.None;
        _sanGrid.RowTemplate.Height = Ui.Em(this, 1.9f);
        // FillWeight values are relative, so with the five weights 4, 30, 14, 16 and 20 the domain
        // column gets 30 of the 84 shares of the grid width.
        void Col(string ht, string prop, int em)
        {
            _sanGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = ht, DataPropertyName = prop, FillWeight = em });
        }
        // SoTt is the 1-based position assigned in LoadSanAsync, not a value coming from the API.
        Col("#", nameof(SanRow.SoTt), 4);
        Col("Tên miền", nameof(SanRow.Domain), 30);
        Col("Cách xác thực", nameof(SanRow.Method), 14);
        Col("Trạng thái", nameof(SanRow.TrangThai), 16);
        Col("Nhà cung cấp báo", nameof(SanRow.Description), 20);

        var nut = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new(4) };
        // Mỗi tên miền là một bài riêng của nhà cung cấp — các nút này thao tác trên dòng đang chọn.
        foreach (var n in new[]
        {
            Ui.MakeButton("Gửi kiểm tra", async (_, _) => await RecheckSanAsync()),
            Ui.MakeButton("Gửi lại xác thực", async (_, _) => await ResendSanAsync()),
            Ui.MakeButton("Đổi sang CNAME", async (_, _) => await DoiSanAsync("dns")),
            Ui.MakeButton("Đổi sang tệp HTTP", async (_, _) => await DoiSanAsync("http")),
        })
        {
            nut.Controls.Add(n);
            // Registering the button in _nutDcv lets KhoaLenhDcv disable it when the order has
            // nothing left to validate.
            _nutDcv.Add(n);
        }
        _sanTomtat.Dock = DockStyle.Bottom;
        _sanTomtat.Padding = new Padding(8, 4, 8, 6);
        var trang = new TabPage("Tên miền (SAN)") { Padding = new Padding(4), BackColor = SystemColors.Window };
        // The Fill grid is added before the bottom summary and the top button panel so, with
        // reverse-order docking, it takes only the remaining space between them.
        trang.Controls.Add(_sanGrid);
        trang.Controls.Add(_sanTomtat);
        trang.Controls.Add(nut);
        return trang;
    }

    /// <summary>Tên miền của dòng đang chọn.</summary>
    private SanStatus? SanDangChon() => (_sanGrid.CurrentRow?.DataBoundItem as SanRow)?.S;

    private async Task RecheckSanAsync()
    {
        // Every per-domain command stops with a warning before any API call when no row is
        // selected.
        if (SanDangChon() is not { } s)
        {
            Ui.Warn("Hãy chọn một tên miền.");
            return;
        }
        await ChayAsync(async () =>
        {
            // The API result is shown as text; ChayAsync then reloads the domain grid so the row's
            // new status appears.
            var kq = await _engine.Api.RecheckDomainAsync(_item.OrderId, s.Domain);
            Ui.Info(s.Domain + ": " + kq);
        });
    }

    private async Task ResendSanAsync()
    {
        if (SanDangChon() is not { } s)
        {
            Ui.Warn("Hãy chọn một tên miền.");
            return;
        }
        await ChayAsync(async () =>
        {
            var (ok, msg) = await _engine.Api.ResendValidationAsync(_item.OrderId, s.Domain);
            if (ok) Ui.Info($"{s.Domain}: đã gửi lại xác thực. {msg}");
            else Ui.Warn($"{s.Domain}: {msg}");
        });
    }

    private async Task DoiSanAsync(string method)
    {
        if (SanDangChon() is not { } s)
        {
            Ui.Warn("Hãy chọn một tên miền.");
            return;
        }
        // An HTTP file method is refused for a name starting with "*." before calling the API; for
        // example "*.example.com" with "http" only warns, while "dns" goes through. The check also
        // covers "https", though the buttons pass only "dns" or "http".
        if (method is "http" or "https" && s.Domain.StartsWith("*."))
        {
            Ui.Warn($"{s.Domain} là tên miền wildcard — nhà cung cấp chỉ nhận CNAME hoặc email.");
            return;
        }
        await ChayAsync(async () =>
        {
            var (ok, msg) = await _engine.Api.ChangeSanValidationAsync(_item.OrderId, s.Domain, method);
            if (ok) Ui.Info($"{s.Domain}: đã đổi sang {method}. {msg}");
            else Ui.Warn($"{s.Domain}: {msg}");
        });
    }

    /// <summary>
    /// Shared runner for per-domain actions: wait cursor, the action, then a reload of the domain
    /// grid only. An exception from the action or the reload ends in one warning, skips the reload
    /// if the action failed, and the cursor is always restored.
    /// </summary>
    private async Task ChayAsync(Func<Task> viec)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            await viec();
            await LoadSanAsync();
        }
        catch (Exception ex) { Ui.Warn("Không thực hiện được: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private TabPage TrangBan()
    {
        _banGrid.Dock = DockStyle.Fill;
        _banGrid.AutoGenerateColumns = false;
        _banGrid.ReadOnly = true;
        _banGrid.AllowUserToAddRows = false;
        _banGrid.RowHeadersVisible = false;
        _banGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _banGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _banGrid.BackgroundColor = SystemColors.Window;
        _banGrid.BorderStyle = BorderStyle.None;
        _banGrid.RowTemplate.Height = Ui.Em(this, 1.9f);
        // A double-click on the header gives RowIndex -1 and is ignored, so only data rows open
        // the file viewer.
        _banGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) XemTep(); };

        void Col(string ht, string prop, int em)
        {
            _banGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = ht,
                DataPropertyName = prop,
                FillWeight = em,
            });
        }
        Col("#", nameof(BanRow.Version), 4);
        Col("Trạng thái", nameof(BanRow.StatusText), 12);
        Col("Serial", nameof(BanRow.Serial), 18);
        Col("Cấp bởi", nameof(BanRow.Issuer), 16);
        Col("Từ", nameof(BanRow.TuText), 9);
        Col("Đến", nameof(BanRow.DenText), 9);
        Col("Còn", nameof(BanRow.ConText), 8);
        Col("Vân tay (SHA-1)", nameof(BanRow.Thumbprint), 20);

        var nut = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new(4) };
        nut.Controls.Add(Ui.MakeButton("Xem tệp (csr · key · crt · ca)…",
            (_, _) => XemTep()));
        nut.Controls.Add(Ui.MakeButton("Chép vân tay",
            (_, _) =>
            {
                // Copies only when a version is selected and its thumbprint is not blank;
                // otherwise the click does nothing and shows no message.
                if (BanDangChon() is { } v && !string.IsNullOrWhiteSpace(v.Thumbprint))
                    Ui.CopyToClipboard(v.Thumbprint);
            }));
        nut.Controls.Add(Ui.MakeButton("Đối chiếu với máy chủ đang phục vụ",
            async (_, _) => await DoiChieuAsync()));
        _banLoi.Dock = DockStyle.Bottom;
        _banLoi.Padding = new Padding(8, 4, 8, 6);
        // Hidden until VeTuKho or LoadAsync decides whether an error or an empty-list message is
        // needed.
        _banLoi.Visible = false;
        var trang = new TabPage("Các lần cấp") { Padding = new Padding(4), BackColor = SystemColors.Window };
        trang.Controls.Add(_banGrid);
        trang.Controls.Add(_banLoi);
        trang.Controls.Add(nut);
        return trang;
    }

    /// <summary>Lần cấp của dòng đang chọn.</summary>
    private CertVersion? BanDangChon() => (_banGrid.CurrentRow?.DataBoundItem as BanRow)?.V;

    private void XemTep()
    {
        if (BanDangChon() is not { } v)
        {
            Ui.Warn("Hãy chọn một lần cấp.");
            return;
        }
        // Opens the file viewer for the selected version modally; the form is disposed when the
        // dialog closes.
        using var f = new CertFileViewer(v, _item.Domain, _cfg);
        f.ShowDialog(this);
    }

    /// <summary>Lấy thử thumbprint chứng chỉ server đang phục vụ ở cổng 443 để biết khớp bản nào.</summary>
    private async Task DoiChieuAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Connects to port 443 of the name returned by DcvCalculator.Root for this domain and
            // takes the thumbprint the server presents.
            var ketqua = await TlsTester.TestAsync(DcvCalculator.Root(_item.Domain), 443);
            // Finds the first loaded version whose thumbprint matches, ignoring case; blank
            // thumbprints are skipped so an unissued version can never match. If _bans is empty,
            // khop is null and the report says nothing matched.
            var khop = _bans.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v.Thumbprint) &&
                v.Thumbprint.Equals(ketqua.Thumbprint, StringComparison.OrdinalIgnoreCase));
            // The report always starts with the TLS summary; only the closing sentence changes
            // with whether a matching version was found.
            var bao = ketqua.Summary() + "\n\n" + (khop != null
                ? $"Máy chủ đang phục vụ bản #{khop.Version} (serial {khop.Serial})."
                : "Vân tay máy chủ trả về không khớp bản nào ở đây — có thể website đang dùng chứng chỉ của đơn khác.");
            using var f = new TextReportForm("Chứng chỉ đang phục vụ", bao, _cfg);
            f.ShowDialog(this);
        }
        catch (Exception ex) { Ui.Warn("Không kiểm tra được: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Điền cửa sổ ngay từ kho — mở đơn phải thấy số, không đợi mạng.</summary>
    private void VeTuKho()
    {
        try
        {
            // If the store has no entry or no saved detail, it returns quietly and the form stays
            // blank until LoadAsync fills it.
            if (_engine.Kho.Lay(_item.OrderId)?.ChiTiet is not { } tk) return;
            _chitiet = tk;
            _tieude.Text = tk.Domain;
            _phude.Text = $"{tk.Product?.Name}  ·  {tk.Product?.Brand}  ·  đơn {tk.OrderId}" +
                (tk.San.Count > 0 ? $"  ·  {tk.San.Count + 1} tên miền" : "");
            _bans = _engine.Kho.LayBanCap(_item.OrderId);
            // The versions grid is bound only when the store has versions, so an empty store
            // neither clears the grid nor shows the empty message.
            if (_bans.Count > 0)
            {
                _banGrid.DataSource = _bans.Select(v => new BanRow { V = v }).ToList();
                _banLoi.Visible = false;
            }
            // SAN status is not part of the stored data, so null is passed; VeLuong and
            // VeDongThoiGian then treat the order as having no pending or failed domain.
            VeTongQuan(tk); VeChungChi(tk); VeLuong(tk, null);
            VeDongThoiGian(tk, null);
        }
        catch (Exception ex) { AppLog.Debug($"[{_item.OrderId}] Vẽ từ kho lỗi: {ex.Message}", "ui"); }
    }

    // ---------------------------------------------------------------- nạp dữ liệu

    /// <summary>Đồng bộ server (hiện tại) — xoá nhớ tạm để GetOrderDetails lấy bản mới, rồi vẽ lại toàn bộ.</summary>
    private async Task LoadAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Clears the API cache for this order first so the detail request below returns fresh
            // data, not the cached copy.
            _engine.Api.XoaNhoTam(_item.OrderId);
            // A failed engine refresh is ignored on purpose, so the detail, versions and tabs
            // below still load.
            try { await _engine.RefreshItemAsync(_item.OrderId); } catch { }
            // If this request fails, the outer catch shows one warning and every tab keeps what
            // VeTuKho drew.
            var d = await _engine.Api.GetOrderDetailsAsync(_item.OrderId);
            _chitiet = d;
            _tieude.Text = d.Domain;
            _phude.Text = $"{d.Product?.Name}  ·  {d.Product?.Brand}  ·  đơn {d.OrderId}" +
                (d.San.Count > 0 ? $"  ·  {d.San.Count + 1} tên miền" : "");
            try
            {
                _bans = await _engine.Api.GetCertVersionsAsync(_item.OrderId, true);
                // Saving the versions to the store lets the next opening of this form show them at
                // once through VeTuKho.
                _engine.Kho.GhiBanCap(_item.OrderId, _bans);
                _banGrid.DataSource = _bans.Select(v => new BanRow { V = v }).ToList();
                // Tô màu theo trạng thái từng lần cấp.
                foreach (DataGridViewRow row in _banGrid.Rows)
                    if (row.DataBoundItem is BanRow b)
                    {
                        // The first matching case wins: not issued gives the processing colour,
                        // current gives active, expired gives the system Control grey, anything
                        // else the "new" colour. For example, an issued, non-current, expired
                        // version gets the grey back colour plus gray text.
                        row.DefaultCellStyle.BackColor = !b.V.Issued ? Ui.MauTrangthai("processing")
                            : b.V.Current ? Ui.MauTrangthai("active")
                            : b.V.Expired ? SystemColors.Control
                            : Ui.MauTrangthai("new");
                        if (b.V.Expired) row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                    }
            }
            catch (Exception ex)
            {
                // On failure the list is emptied and the grid unbound, so the timeline and
                // validity bar draw no versions and the error text explains why.
                AppLog.Error($"[{_item.OrderId}] Không lấy được danh sách các lần cấp", ex, "ui");
                _bans = [];
                _banGrid.DataSource = null;
                _banLoi.Text = "Không lấy được danh sách các lần cấp: " + ex.Message;
                _banLoi.Visible = true;
            }
            // An error message set above is kept; the empty-list text is shown only when the fetch
            // succeeded but returned no version.
            if (_bans.Count > 0) _banLoi.Visible = false;
            else if (!_banLoi.Visible) { _banLoi.Text = "Đơn chưa có lần cấp nào."; _banLoi.Visible = true; }
            VeTongQuan(d);
            VeChungChi(d);
            // Domain status is fetched once here and passed to KhoaLenhDcv, VeLuong and
            // VeDongThoiGian so all three judge the same snapshot.
            var sans = await LoadSanAsync();
            KhoaLenhDcv(d, sans);
            await VeXacThucAsync(d);
            // Nhật ký thô gần nhất.
            try
            {
                // Asks for 50 log lines; on failure the list shows one error line and the timeline
                // gets no log entries.
                _nhatKyTho = await _engine.Api.GetOrderLogsAsync(_item.OrderId, 50);
                _nhatky.Items.Clear();
                foreach (var dong in _nhatKyTho) _nhatky.Items.Add(dong);
            }
            catch (Exception ex)
            {
                _nhatKyTho = [];
                _nhatky.Items.Clear();
                _nhatky.Items.Add("Không lấy được nhật ký: " + ex.Message);
            }
            // The step strip and the timeline are drawn last because they need both the domain
            // status and the freshly loaded versions and log.
            VeLuong(d, sans);
            VeDongThoiGian(d, sans);
        }
        catch (Exception ex) { Ui.Warn("Không lấy được chi tiết: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private async Task<SanStatusList?> LoadSanAsync()
    {
        try
        {
            var sans = await _engine.Api.GetSanStatusAsync(_item.OrderId);
            // SoTt is the index plus one, so the first domain shows as 1.
            var rows = sans.San.Select((s, i) => new SanRow { S = s, SoTt = i + 1 }).ToList();
            _sanGrid.DataSource = rows;
            // Validated wins over Failed, and anything neither validated nor failed gets the
            // processing colour.
            foreach (DataGridViewRow r in _sanGrid.Rows)
                if (r.DataBoundItem is SanRow row)
                    r.DefaultCellStyle.BackColor = row.S.Validated ? Ui.MauTrangthai("active")
                        : row.S.Failed ? Ui.MauTrangthai("expired") : Ui.MauTrangthai("processing");
            // The extra sentence is appended only when at least one domain is still pending.
            _sanTomtat.Text = $"{sans.Total} tên miền · đã xác thực {sans.Validated} · còn chờ {sans.Pending}" +
                              (sans.Pending > 0 ? " — đơn chỉ được cấp khi tất cả tên miền xác thực xong." : "");
            return sans;
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous rows, only the summary shows the error, and
            // callers receive null, which they treat as unknown status.
            _sanTomtat.Text = "Không lấy được trạng thái từng tên miền: " + ex.Message;
            return null;
        }
    }

    private void VeTongQuan(OrderDetail d)
    {
        var b = _tongquan;
        b.BatDau();
        b.XoaHet();
        // Both sides are dates at midnight, so the difference is whole days: a certificate valid
        // until ten days from today gives 10, one that ended yesterday gives -1, and a missing
        // date gives null.
        int? conCert = d.ValidTill is { } cv ? (int)Math.Floor((cv.Date - DateTime.Today).TotalDays) : null;
        int? conDon = d.OrderValidTill is { } dv ? (int)Math.Floor((dv.Date - DateTime.Today).TotalDays) : null;

        b.Nhom("Tình trạng");
        // While a reissue is pending the row uses the "processing" colour whatever the order
        // status says; otherwise the status string itself picks the colour.
        b.Dong("Trạng thái đơn", _item.StatusText + (string.IsNullOrWhiteSpace(d.StatusDescription) ? "" : " — " + d.StatusDescription),
            Ui.MauTrangthai(d.ReissuePending ? "processing" : d.Status), noi: true);
        if (d.ReissuePending)
            b.Dong("Đang cấp lại từ", d.ReissueSince?.ToString("dd/MM/yyyy HH:mm") ?? "");
        b.Dong("Cài trên máy này", _item.InstallText + (string.IsNullOrWhiteSpace(_item.InstalledOn)
            ? "" : " (" + _item.InstalledOn + ")"));

        b.Nhom("Hạn dùng");
        var han = new ThanhHanDung { Font = Font };
        // The bar starts at FirstValidFrom, or else the earliest ValidFrom of an issued version;
        // Min over nullable dates returns null for an empty set. Only versions with both dates
        // become segments.
        han.DatDuLieu(d.FirstValidFrom ?? _bans.Where(x => x.Issued).Min(x => x.ValidFrom), d.OrderValidTill,
            _bans.Where(x => x.Issued && x.ValidFrom != null && x.ValidTill != null)
                 .Select(x => (x.ValidFrom!.Value, x.ValidTill!.Value, x.Current)),
            d.NextReissueDates);
        b.Khoi(han, Ui.Em(this, 5.2f));
        b.Dong("Chứng chỉ hiện tại", $"{(d.ValidTill is { } tv ? tv.ToString("dd/MM/yyyy") : "—")}" +
            (conCert == null ? "" : conCert < 0 ? "   ·   đã hết hạn" : $"   ·   còn {conCert} ngày"),
            conCert is < 0 ? Ui.MauTrangthai("expired") : conCert is <= 15 ? Ui.MauTrangthai("processing") : Ui.MauTrangthai("active"));
        b.Dong("Kỳ hạn đơn hàng", $"{(d.OrderValidTill is { } dv2 ? dv2.ToString("dd/MM/yyyy") : "—")}" +
            (conDon == null ? "" : conDon < 0 ? "   ·   đã hết — phải gia hạn" : $"   ·   còn {conDon} ngày"),
            conDon is < 0 ? Ui.MauTrangthai("expired") : conDon is <= 30 ? Ui.MauTrangthai("processing") : Ui.MauTrangthai("active"));
        b.Dong("", "Chứng chỉ hết hạn mà kỳ hạn đơn còn thì chỉ cần cấp lại (miễn phí).\nKỳ hạn đơn hết thì phải mua gia hạn mới cấp tiếp được.");
        if (d.NextReissueDates.Count > 0)
            b.Dong("Được cấp lại từ", string.Join(", ", d.NextReissueDates.Select(x => x.ToString("dd/MM/yyyy"))));

        b.Nhom("Xác thực & nhà cung cấp");
        b.Dong("Cách xác thực", string.IsNullOrWhiteSpace(d.DcvMethod) ? "(chưa đặt)" : d.DcvMethod);
        if (!string.IsNullOrWhiteSpace(d.ApproverEmail)) b.Dong("Email duyệt", d.ApproverEmail);
        b.Dong("Mã đơn tại CA", d.CaOrderId);
        if (!string.IsNullOrWhiteSpace(d.UniqueCode)) b.Dong("Mã unique", d.UniqueCode);

        b.Nhom("Tên miền");
        b.Dong("Tên miền chính", d.Domain, noi: true);
        if (d.San.Count > 0) b.Dong("Tên miền phụ", string.Join("\n", d.San));
        if (!string.IsNullOrWhiteSpace(_item.LastError))
            b.Dong("Lỗi gần nhất", _item.LastError, Ui.MauTrangthai("expired"));
        b.KetThuc();
    }

    /// <summary>
    /// Giá trị xác thực: bản ghi CNAME hoặc tệp HTTP cho từng tên miền; đơn xác thực bằng thư
    /// thì hiện địa chỉ nhận thư và nút gửi lại / đổi sang CNAME.
    /// </summary>
    private async Task VeXacThucAsync(OrderDetail d)
    {
        var b = _xacthuc;
        List<DcvChallenge> dsXacThuc;
        try
        {
            // Validation values are fetched before the table is cleared, so a failure replaces the
            // tab with a single error row and skips the email branch.
            dsXacThuc = await _engine.Api.GetDomainAlternativeAsync(_item.OrderId, false);
        }
        catch (Exception ex)
        {
            b.BatDau();
            b.XoaHet();
            b.Dong("Lỗi", "Không lấy được giá trị xác thực: " + ex.Message);
            b.KetThuc();
            return;
        }
        b.BatDau();
        b.XoaHet();
        // Email-validated orders show the approver address, the accepted addresses and two buttons
        // instead of DNS or file values; errors while fetching the accepted addresses are ignored
        // and that row is left out.
        if (AgentEngine.ChuanHoaDcv(d.DcvMethod) == "email")
        {
            b.Nhom(d.Domain);
            b.Dong("Cách xác thực", "Thư xác thực (email)");
            b.DongChep("Thư gửi tới", string.IsNullOrWhiteSpace(d.ApproverEmail) ? "(chưa có)" : d.ApproverEmail, true);
            b.Dong("", "Mở thư từ nhà cung cấp và bấm liên kết xác nhận trong đó. Không thấy thư thì tìm trong mục spam, hoặc bấm \"Gửi lại thư\" bên dưới.");
            try
            {
                var diaChi = await _engine.Api.GetDomainEmailsAsync(_item.OrderId, null);
                if (diaChi.Count > 0)
                    b.Dong("Địa chỉ được chấp nhận", string.Join("\n", diaChi));
            }
            catch { }
            var nutThu = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            nutThu.Controls.Add(Ui.MakeButton("Gửi lại thư xác thực", async (_, _) =>
            {
                // The resend result is shown as information or a warning, and no reload follows.
                var r = await _engine.ResendEmailAsync(_item.OrderId);
                if (r.Success) Ui.Info(r.Message);
                else Ui.Warn(r.Message);
            }, true));
            nutThu.Controls.Add(Ui.MakeButton("Đổi sang xác thực CNAME", async (_, _) =>
            {
                if (!Ui.Confirm("Chuyển đơn sang xác thực bằng bản ghi CNAME?")) return;
                var kq = await _engine.Api.ChangeValidationAsync(_item.OrderId, "dns", null, null);
                Ui.Info(string.IsNullOrWhiteSpace(kq) ? "Đã gửi yêu cầu đổi phương thức." : kq);
                // After the switch request, a full reload redraws this tab, which then shows CNAME
                // values if the API returns them.
                await LoadAsync();
            }));
            // The button panel is given its preferred height plus 8 pixels of space.
            b.Khoi(nutThu, nutThu.PreferredSize.Height + 8);
            b.KetThuc();
            return;
        }
        // An empty list that is not an email order gets one explanatory row.
        if (dsXacThuc.Count == 0)
        {
            b.Dong("", "Đơn hiện không có giá trị xác thực (đã cấp xong, hoặc đang xác thực bằng thư điện tử).");
            b.KetThuc();
            return;
        }
        // Mỗi bản ghi/tệp chỉ hiện một lần.
        var daThay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in dsXacThuc)
        {
            var khoa = c.HasDns ? "d" + c.DnsName + c.DnsValue : "h" + c.FileName + c.FileContent;
            if (!daThay.Add(khoa)) continue;
            b.Nhom(c.Domain);
            if (c.HasDns)
            {
                b.Dong("Loại bản ghi", c.DnsType);
                b.DongChep("Tên", c.DnsName, true);
                b.DongChep("Trỏ tới", c.DnsValue, true);
                b.DongChep("Cả bản ghi", $"{c.DnsName} {c.DnsType} {c.DnsValue}", false);
                b.Dong("", "Tạo trên nhà cung cấp DNS đang quản lý tên miền. Nếu dùng Cloudflare thì tắt proxy (DNS only).");
            }
            else
            {
                b.DongChep("Đường dẫn", c.Link, false);
                b.DongChep("Tên tệp", c.FileName, true);
                b.DongChep("Nội dung tệp", c.FileContent, false);
                b.Dong("", "Đặt tệp vào thư mục gốc website, giữ nguyên nội dung, không thêm dòng trống.");
            }
        }
        b.KetThuc();
    }

    /// <summary>
    /// Trang Chứng chỉ: đọc crt của đơn, in chủ thể, cấp bởi, serial, vân tay, thuật toán, hiệu lực,
    /// các tên miền trong cert và chuỗi tin cậy.
    /// </summary>
    private void VeChungChi(OrderDetail d)
    {
        var b = _chungchi;
        b.BatDau();
        b.XoaHet();
        // Without a certificate body, the tab shows one row and nothing is parsed.
        if (string.IsNullOrWhiteSpace(d.Crt))
        {
            b.Dong("", "Đơn chưa có chứng chỉ.");
            b.KetThuc();
            return;
        }
        try
        {
            using var cert = X509Certificate2.CreateFromPem(d.Crt);
            b.Nhom("Chứng chỉ");
            b.Dong("Chủ thể", RootCaManager.Cn(cert.Subject), noi: true);
            b.Dong("Cấp bởi", RootCaManager.Cn(cert.Issuer));
            b.Dong("Serial", cert.SerialNumber);
            b.Dong("Vân tay SHA-1", cert.Thumbprint);
            // The key size comes from the RSA public key, or the ECDsa one if there is no RSA key;
            // with neither, the size is empty.
            b.Dong("Thuật toán", $"{cert.SignatureAlgorithm.FriendlyName}  ·  khóa {cert.GetRSAPublicKey()?.KeySize ?? cert.GetECDsaPublicKey()?.KeySize} bit");
            b.Dong("Hiệu lực", $"{cert.NotBefore:dd/MM/yyyy} → {cert.NotAfter:dd/MM/yyyy}");

            b.Nhom("Tên miền trong chứng chỉ");
            b.Dong("", string.Join("\n", CertTools.DomainsOf(cert)));

            b.Nhom("Chuỗi tin cậy");
            var chuoi = RootCaManager.AnalyzeChain(cert);
            b.Dong("Kết luận", chuoi.Summary, chuoi.Trusted ? Ui.MauTrangthai("active") : Ui.MauTrangthai("expired"));
            int bac = 1;
            // Chain steps are numbered from 1 in the order AnalyzeChain returns them.
            foreach (var s in chuoi.Steps) b.Dong("Bậc " + bac++, $"{RootCaManager.Cn(s.Subject)}  —  {s.Status}");
        }
        catch (Exception ex) { b.Dong("Lỗi", "Không đọc được chứng chỉ: " + ex.Message); }
        b.KetThuc();
    }

    private void VeDongThoiGian(OrderDetail d, SanStatusList? sans)
    {
        var moc = new List<MocThoiGian>();
        // A null status list counts as no pending and no failure, which is what the cached draw
        // from VeTuKho passes in.
        bool conSan = sans != null && sans.Pending > 0, loiSan = sans != null && sans.San.Any(x => x.Failed);
        bool coCert = !string.IsNullOrWhiteSpace(d.Crt), daCai = _item.Install == InstallState.Installed;

        // Mốc đầu: việc cần làm bây giờ, kèm nút thao tác.
        var thaoTac = new List<(string, Action)>();
        string tieuDe, moTa;
        int loai;
        // The first milestone picks the first case that holds: failed or pending domains, a
        // pending reissue, a certificate not installed on this server, an expired certificate,
        // else normal. Loai is 3 for a problem, 1 for waiting and 2 for fine.
        if (loiSan || conSan)
        {
            // Only reached when a domain failed or is pending, so sans is not null here; loi is
            // used only when loiSan is true.
            var loi = sans!.San.FirstOrDefault(x => x.Failed);
            loai = loiSan ? 3 : 1;
            tieuDe = loiSan ? "Cần xử lý: " + loi!.Domain + " xác thực lỗi" : $"Đang chờ xác thực {sans.Pending}/{sans.Total} tên miền";
            moTa = loiSan
                ? "Nhà cung cấp báo: " + loi!.Description + ". Đặt lại giá trị xác thực cho đúng rồi gửi kiểm tra; tên miền wildcard bắt buộc dùng CNAME."
                : "Tạo bản ghi/tệp theo tab Giá trị xác thực rồi bấm Gửi kiểm tra. App tự đối chiếu giá trị thật trước khi gửi.";
            thaoTac.Add(("Đối chiếu & gửi kiểm tra", () => GuiKiemTraAsync()));
            thaoTac.Add(("Xem giá trị xác thực", () => ChonTab("Giá trị xác thực")));
            thaoTac.Add(("Từng tên miền…", () => ChonTab("Tên miền (SAN)")));
        }
        else if (d.ReissuePending)
        {
            // The current certificate counts as usable when its ValidTill date is today or later;
            // without a date it counts as not usable.
            var conDung = d.ValidTill is { } han && han.Date >= DateTime.Today;
            loai = conDung ? 2 : 1;
            tieuDe = conDung ? "Chứng chỉ đang dùng tốt · có bản cấp lại chờ" : "Đang chờ bản cấp lại mới";
            moTa = conDung
                ? $"Chứng chỉ hiện tại vẫn dùng được (hiệu lực tới {d.ValidTill:dd/MM/yyyy}) — tải về hoặc cài ngay được. " + "Bản cấp lại đang chờ nhà cung cấp xử lý."
                : "Đã xác thực xong. App sẽ tự tải chứng chỉ về và cài khi nhà cung cấp cấp xong.";
            if (conDung)
            {
                thaoTac.Add(("Tải chứng chỉ hiện tại về…", TaiChungChiVe));
                thaoTac.Add(("Cài chứng chỉ hiện tại", () => CaiDatAsync()));
            }
            thaoTac.Add(("Làm mới", () => LoadAsync()));
        }
        else if (coCert && !daCai && _item.OnThisServer)
        {
            loai = 1;
            tieuDe = "Chứng chỉ đã có nhưng chưa cài trên máy này";
            moTa = "Bấm Cài đặt để app ghép PFX và gắn vào IIS/Plesk/ứng dụng tương ứng.";
            thaoTac.Add(("Cài đặt ngay", () => CaiDatAsync()));
        }
        else if (_item.DaysLeft.GetValueOrDefault(999) < 0)
        {
            loai = 3;
            tieuDe = "Chứng chỉ đã hết hạn";
            moTa = "Kỳ hạn đơn còn thì chỉ cần cấp lại (miễn phí); kỳ hạn hết thì phải gia hạn.";
            thaoTac.Add(("Gửi cấp lại", () => CapLaiAsync()));
        }
        else
        {
            loai = 2;
            tieuDe = "Đang chạy bình thường";
            moTa = _item.DaysLeft.HasValue
                ? $"Chứng chỉ còn {_item.DaysLeft} ngày. App tự cấp lại trước khi hết hạn."
                : "App tự theo dõi và cấp lại trước khi hết hạn.";
            thaoTac.Add(("Tải chứng chỉ về…", TaiChungChiVe));
            thaoTac.Add(("Gửi cấp lại", () => CapLaiAsync()));
            thaoTac.Add(("Kiểm tra TLS thật", () => KiemTraTlsAsync()));
        }
        moc.Add(new MocThoiGian { Luc = DateTime.Now, TieuDe = tieuDe, MoTa = moTa, Loai = loai, ThaoTac = thaoTac });

        // The reissue-request milestone is added only when no domain is failing or pending, since
        // the first milestone already covers that case.
        if (d.ReissuePending && d.ReissueSince.HasValue && !(loiSan || conSan))
            moc.Add(new MocThoiGian
            {
                Luc = d.ReissueSince,
                TieuDe = "Đã gửi yêu cầu cấp lại",
                MoTa = "Xác thực bằng " + (string.IsNullOrWhiteSpace(d.DcvMethod) ? "?" : d.DcvMethod) + ".",
                Loai = 0,
            });

        // Issued versions are listed newest first; a version without ValidFrom sorts as the
        // oldest.
        foreach (var ban in _bans.Where(x => x.Issued).OrderByDescending(x => x.ValidFrom ?? DateTime.MinValue))
        {
            var m = new MocThoiGian
            {
                Luc = ban.ValidFrom,
                TieuDe = $"Cấp chứng chỉ lần {ban.Version}" + (ban.Current ? " — đang dùng" : ban.Expired ? " — đã hết hạn" : ""),
                MoTa = $"Serial {ban.Serial} · hiệu lực tới {ban.ValidTill:dd/MM/yyyy}" + (ban.Expired ? "" : $" (còn {ban.DaysLeft} ngày)") + " · cấp bởi " + ban.Issuer,
                Loai = ban.Current ? 2 : 0,
            };
            // Each action captures its own version, because a foreach variable is new for each
            // iteration.
            m.ThaoTac.Add(("Xem tệp csr · key · crt · ca", () => XemTepBan(ban)));
            moc.Add(m);
        }

        moc.Add(new MocThoiGian
        {
            Luc = d.FirstValidFrom,
            TieuDe = "Bắt đầu kỳ hạn đơn",
            MoTa = d.Product?.Name + " · kỳ hạn tới " + (d.OrderValidTill?.ToString("dd/MM/yyyy") ?? "?"),
            Loai = 0,
        });

        // The first 12 raw log lines are added without a time, each as a plain milestone.
        foreach (var dong in _nhatKyTho.Take(12))
            moc.Add(new MocThoiGian { TieuDe = dong, Loai = 0 });

        _dtg.Dat(moc);
    }

    /// <summary>Chuyển sang tab có tên cho trước.</summary>
    private void ChonTab(string ten)
    {
        // Looks only at direct children of the form for a TabControl and selects the first page
        // whose text matches exactly; if none matches, nothing changes.
        foreach (Control c in Controls)
            if (c is TabControl tc)
                foreach (TabPage p in tc.TabPages)
                    if (p.Text == ten)
                    {
                        tc.SelectedTab = p;
                        return;
                    }
    }

    private void XemTepBan(CertVersion v)
    {
        using var f = new CertFileViewer(v, _item.Domain, _cfg);
        f.ShowDialog(this);
    }

    // ---------------------------------------------------------------- lệnh từ chi tiết

    /// <summary>
    /// Gửi kiểm tra. App đối chiếu giá trị xác thực trên máy này trước khi bảo nhà cung cấp kiểm tra,
    /// để bắt sai lệch trước khi gửi.
    /// </summary>
    private async Task GuiKiemTraAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var cach = AgentEngine.ChuanHoaDcv(_chitiet?.DcvMethod);
            var ten = cach switch { "dns" => "CNAME", "http" => "tệp HTTP", "email" => "thư xác thực", _ => "" };
            // For email validation there is nothing to compare on this machine, so the user must
            // confirm sending anyway, and cancelling stops before any API call.
            if (cach == "email" && !Ui.Confirm("Đơn này xác thực bằng thư — không có giá trị nào để đối chiếu trên máy.\n\nVẫn gửi lệnh kiểm tra tới nhà cung cấp?"))
                return;
            // Email gives an empty comparison list; other methods compare the current values
            // through the engine using the method from the last loaded detail.
            var doiChieu = cach == "email"
                ? new List<DcvCalculator.KetQuaDoiChieu>()
                : await _engine.DoiChieuXacThucAsync(_item.OrderId, cach);
            var chuaKhop = doiChieu.Where(x => !x.Khop).ToList();
            var bao = doiChieu.Count == 0
                ? (cach == "email" ? "Xác thực bằng thư, không đối chiếu giá trị." : "Không có giá trị xác thực để đối chiếu.")
                : "Đối chiếu theo phương thức đang dùng: " + ten + "\n" + string.Join("\n",
                    doiChieu.Select(x => (x.Khop ? "✓ " : "✗ ") + x.Domain + " · " + x.PhuongThuc + ": " + x.ChiTiet));
            // Any mismatching entry asks for confirmation with the full report; for example three
            // domains with one marked ✗ ask before sending, while all ✓ send directly.
            if (chuaKhop.Count > 0 && !Ui.Confirm($"Giá trị chưa khớp:\n\n{bao}\n\nVẫn gửi kiểm tra?"))
                return;
            var kq = await _engine.RecheckAsync(_item.OrderId);
            Ui.Info(bao + "\n\n" + kq.Message);
            // A successful send reloads the whole form, so the domain grid and timeline reflect
            // the new check.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Ui.Warn("Không gửi được: " + ex.Message);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task CaiDatAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The engine result decides between information and warning; either way the form
            // reloads to show the new install state.
            var r = await _engine.InstallAsync(_item.OrderId);
            if (r.Success) Ui.Info(r.Message);
            else Ui.Warn(r.Message);
            await LoadAsync();
        }
        catch (Exception ex) { Ui.Warn("Cài đặt lỗi: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private async Task CapLaiAsync()
    {
        using var f = new ReissueForm(_item, _cfg, _engine);
        // Cancelling the reissue dialog returns before the wait cursor is set, so nothing is sent.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            // A new key gives the PEM of the generated CSR, or null if none was produced; keeping
            // the key passes an empty string.
            var csr = f.TaoKhoaMoi ? f.TaoCsr()?.CsrPem : "";
            var r = await _engine.ReissueAsync(_item.OrderId, f.PhuongThuc, csr, f.EmailXacThuc);
            if (r.Success) Ui.Info(r.Message);
            else Ui.Warn(r.Message);
            await LoadAsync();
        }
        catch (Exception ex) { Ui.Warn("Cấp lại lỗi: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Lưu bộ chứng chỉ (crt, ca-bundle, fullchain, key nếu có khóa khớp) vào thư mục người dùng chọn.</summary>
    private void TaiChungChiVe()
    {
        var d = _chitiet;
        if (d == null || string.IsNullOrWhiteSpace(d.Crt))
        {
            Ui.Warn("Đơn chưa có chứng chỉ để tải.");
            return;
        }
        var khoa = "";
        var nguonKhoa = "";
        // The key is looked for first in a local file matching the certificate, then in the key
        // saved with the order, used only when KhopKhoa accepts it; with neither, no key file is
        // written.
        var tepKhoa = CsrFactory.FindKeyFileForCertificate(d.Crt);
        if (tepKhoa != null)
        {
            khoa = File.ReadAllText(tepKhoa);
            nguonKhoa = "khóa trên máy này (" + Path.GetFileName(tepKhoa) + ")";
        }
        else if (!string.IsNullOrWhiteSpace(d.Key) && CsrFactory.KhopKhoa(d.Crt, d.Key))
        {
            khoa = d.Key;
            nguonKhoa = "khóa SeldaDex lưu";
        }
        using var dlg = new FolderBrowserDialog { Description = "Chọn thư mục lưu bộ chứng chỉ" };
        // Cancelling the folder dialog returns before any file is written.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // File names come from the order domain: "*.example.com" becomes
            // "wildcard.example.com", and each "/" becomes "-".
            var goc = _item.Domain.Replace("*.", "wildcard.").Replace('/', '-');
            int soTep = 0;
            // Blank content is skipped, line endings become LF, and soTep counts only the files
            // actually written, so the final message reports the real number.
            void Ghi(string ten, string? noidung)
            {
                if (string.IsNullOrWhiteSpace(noidung)) return;
                File.WriteAllText(Path.Combine(dlg.SelectedPath, ten), noidung.Replace("\r\n", "\n"));
                soTep++;
            }
            Ghi(goc + ".crt", d.Crt);
            Ghi(goc + "-ca-bundle.crt", d.Ca);
            // The full chain is the certificate, a newline, the CA bundle and a final newline;
            // with no bundle it holds only the certificate.
            Ghi(goc + "-fullchain.crt", d.Crt.TrimEnd() + "\n" + (d.Ca ?? "").TrimEnd() + "\n");
            if (!string.IsNullOrWhiteSpace(khoa)) Ghi(goc + ".key", khoa);
            // The certificate is parsed only to show its validity dates in the confirmation
            // message.
            using var cert = X509Certificate2.CreateFromPem(d.Crt);
            AppLog.Info($"[{_item.OrderId}] Đã tải {soTep} tệp chứng chỉ về {dlg.SelectedPath}.", "ui");
            Ui.Info($"Đã lưu {soTep} tệp vào:\n{dlg.SelectedPath}\n\n" +
                    $"Chứng chỉ hiệu lực {cert.NotBefore:dd/MM/yyyy} → {cert.NotAfter:dd/MM/yyyy}\n" +
                    (string.IsNullOrWhiteSpace(khoa) ? "⚠ Không có khóa riêng khớp chứng chỉ này nên chưa lưu tệp .key." : "Khóa riêng: " + nguonKhoa));
        }
        catch (Exception ex) { Ui.Warn("Không lưu được: " + ex.Message); }
    }

    private async Task DatXacThucAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var r = await _engine.ValidateAsync(_item.OrderId);
            if (r.Success) Ui.Info(r.Message);
            else Ui.Warn(r.Message + (string.IsNullOrWhiteSpace(r.Detail) ? "" : "\n\n" + r.Detail));
            await LoadAsync();
        }
        catch (Exception ex) { Ui.Warn("Không đặt được giá trị xác thực: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private void MoHuongDan()
    {
        // The guide text comes from the engine; when it is empty, the dialog explains how to fetch
        // values first.
        var huongDan = _engine.TrangThaiDon(_item.OrderId);
        var noiDung = string.IsNullOrWhiteSpace(huongDan)
            ? "Chưa có hướng dẫn tự xác thực. Bấm \"Đặt giá trị xác thực\" để app lấy giá trị mới nhất."
            : huongDan;
        using var f = new ManualDcvForm(_item, noiDung, _engine);
        f.ShowDialog(this);
    }

    /// <summary>Đổi lịch cấp lại đã lưu cho riêng đơn này.</summary>
    private void DatLichCapLai()
    {
        // The current per-order overrides are read so the schedule dialog opens prefilled with
        // them.
        var st = new StateStore().Current.Get(_item.OrderId);   // mở với lịch riêng đang có, như MainForm.SetSchedule
        using var f = new ReissueScheduleForm(_cfg, st.ReissueDaysBeforeOverride, st.ReissueEveryDaysOverride);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _engine.SetReissueSchedule(_item.OrderId, f.DaysBefore, f.EveryDays);
        // The periodic part of the message appears only when EveryDays is above 0.
        Ui.Info($"Đã đặt lịch cấp lại cho {_item.Domain}: trước hạn {f.DaysBefore} ngày" +
                (f.EveryDays > 0 ? $", định kỳ {f.EveryDays} ngày" : "") + ".");
    }

    /// <summary>Khóa các lệnh xác thực khi đơn đã xong hẳn và không còn gì chờ.</summary>
    private void KhoaLenhDcv(OrderDetail d, SanStatusList? sans)
    {
        // These five statuses count as finished; any other status keeps the validation commands
        // enabled.
        var daXong = d.Status is "active" or "issued" or "expired" or "cancelled" or "revoked";
        var dangCho = d.ReissuePending || sans != null && sans.Pending > 0;
        // Commands stay enabled unless the order is finished and nothing is pending; an "active"
        // order with a pending reissue stays enabled, one without is locked and shows a reason.
        var mo = !daXong || dangCho;
        foreach (var lenh in _lenhDcv) lenh.Enabled = mo;
        foreach (var n in _nutDcv) n.Enabled = mo;
        var bao = mo ? "" : d.Status switch
        {
            "active" or "issued" => "Đơn đã được cấp chứng chỉ nên không còn gì để xác thực. Cần đổi giá trị xác thực thì gửi cấp lại trước.",
            "expired" => "Đơn đã hết hạn, muốn dùng tiếp phải gia hạn.",
            "cancelled" or "revoked" => "Đơn đã hủy/thu hồi.",
            _ => "",
        };
        _baoDcv.Text = bao;
        // The notice bar is visible only when a reason text was chosen.
        _baoDcv.Visible = bao.Length > 0;
    }

    private void KiemTraCaiDat()
    {
        using var f = new KiemTraCaiDatForm(_item, _engine, _cfg);
        f.ShowDialog(this);
    }

    private async Task KiemTraTlsAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The same TLS probe as DoiChieuAsync, but its summary is shown without comparing
            // against the loaded versions.
            var kq = await TlsTester.TestAsync(DcvCalculator.Root(_item.Domain), 443);
            using var f = new TextReportForm("Kiểm tra TLS", kq.Summary(), _cfg);
            f.ShowDialog(this);
        }
        catch (Exception ex) { Ui.Warn("Không kiểm tra được: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Các bước của đơn (mua → kích hoạt → xác thực → cấp → cài → theo dõi) và dòng báo tình trạng.</summary>
    private void VeLuong(OrderDetail d, SanStatusList? sans)
    {
        // Uses the same failed/pending test as VeDongThoiGian, so the step strip, status line and
        // timeline agree.
        bool conSan = sans != null && sans.Pending > 0, loiSan = sans != null && sans.San.Any(x => x.Failed);
        bool coCert = !string.IsNullOrWhiteSpace(d.Crt), daCai = _item.Install == InstallState.Installed;
        bool capLai = d.ReissuePending;
        var buoc = new List<FlowStep>
        {
            new() { Ten = "Mua đơn", TinhTrang = 2, GhiChu = d.OrderId },
            new()
            {
                Ten = "Kích hoạt",
                TinhTrang = MucDo(!string.IsNullOrWhiteSpace(d.CaOrderId), false),
                GhiChu = string.IsNullOrWhiteSpace(d.CaOrderId) ? "chưa gửi CA" : "đã gửi CA",
            },
            new()
            {
                Ten = "Xác thực tên miền",
                TinhTrang = MucDo(sans != null && sans.Pending == 0, conSan, loiSan),
                GhiChu = sans == null ? "" : $"{sans.Validated}/{sans.Total} xong",
            },
            new()
            {
                Ten = "Cấp chứng chỉ",
                TinhTrang = coCert && _item.ConHan ? 2 : capLai ? 1 : MucDo(coCert, false),
                GhiChu = coCert && _item.ConHan ? (capLai ? "đã có · bản mới đang chờ" : "đã có chứng chỉ")
                    : capLai ? "chờ CA cấp bản mới" : "chưa cấp",
            },
            new() { Ten = "Cài lên máy chủ", TinhTrang = MucDo(daCai, coCert && !daCai), GhiChu = _item.InstallText },
            new()
            {
                Ten = "Theo dõi & cấp lại",
                TinhTrang = MucDo(false, daCai),
                GhiChu = _item.DaysLeft is not { } con ? "" : con < 0 ? "hết hạn" : $"còn {con} ngày",
            },
        };
        _flow.DatBuoc(buoc);

        string bao;
        Color mau;
        // Status line precedence: failed domain, pending domains, pending reissue with a usable
        // certificate, pending reissue alone, not installed here, expired, else normal.
        if (loiSan)
        {
            // First cannot fail here because loiSan means at least one domain has Failed set.
            var loi = sans!.San.First(x => x.Failed);
            bao = $"⚠ {loi.Domain} xác thực lỗi ({loi.Description}). Mở tab \"Tên miền (SAN)\" để đổi cách xác thực rồi giục kiểm tra lại.";
            mau = Ui.MauTrangthai("expired");
        }
        else if (conSan)
        {
            bao = $"Còn {sans!.Pending}/{sans.Total} tên miền chờ xác thực. Tab \"Giá trị xác thực\" có sẵn bản ghi cần tạo.";
            mau = Ui.MauTrangthai("processing");
        }
        else if (capLai && coCert && _item.ConHan)
        {
            bao = $"Chứng chỉ hiện tại còn dùng tốt (tới {d.ValidTill:dd/MM/yyyy}) — tải về hoặc cài ngay được. " +
                  "Ngoài ra còn một bản cấp lại đang chờ nhà cung cấp xử lý.";
            mau = Ui.MauTrangthai("active");
        }
        else if (capLai)
        {
            bao = "Đã xác thực xong, đang chờ nhà cung cấp cấp chứng chỉ mới. App sẽ tự tải về và cài khi có.";
            mau = Ui.MauTrangthai("processing");
        }
        else if (coCert && !daCai && _item.OnThisServer)
        {
            bao = "Chứng chỉ đã có nhưng chưa cài trên máy này — dùng \"Chứng chỉ → Cài lại\".";
            mau = Ui.MauTrangthai("processing");
        }
        else if (_item.DaysLeft.GetValueOrDefault(999) < 0)
        {
            bao = "Chứng chỉ đã hết hạn. Cấp lại ngay nếu kỳ hạn đơn còn, hoặc gia hạn nếu kỳ hạn đã hết.";
            mau = Ui.MauTrangthai("expired");
        }
        else
        {
            bao = "Mọi thứ đang bình thường. App tự theo dõi và cấp lại trước khi hết hạn.";
            mau = Ui.MauTrangthai("active");
        }
        _dongBao.Text = bao;
        _dongBao.BackColor = mau;
        _dongBao.Visible = true;
    }

    // ---------------------------------------------------------------- tiện ích

    internal static ToolStripButton Nut(string ten, Action lam, bool dam = false)
    {
        // Text-only button without automatic tooltip; dam makes the label bold, used for the
        // reissue command.
        var b = new ToolStripButton(ten) { DisplayStyle = ToolStripItemDisplayStyle.Text, AutoToolTip = false };
        if (dam) b.Font = new Font(b.Font, FontStyle.Bold);
        b.Click += (_, _) => lam();
        return b;
    }

    /// <summary>0 = chưa, 1 = đang làm, 2 = xong, 3 = vướng.</summary>
    internal static int MucDo(bool xong, bool dangLam, bool vuong = false)
    {
        // Blocked wins over done, done over in progress: MucDo(true, false, true) gives 3,
        // MucDo(true, true) gives 2, MucDo(false, true) gives 1.
        if (vuong) return 3;
        if (xong) return 2;
        return dangLam ? 1 : 0;
    }

    /// <summary>
    /// Row adapter for the domain grid; the bound columns read these properties by name through
    /// DataPropertyName, so renaming one breaks its column.
    /// </summary>
    private sealed class SanRow
    {
        public SanStatus S { get; init; } = null!;
        public int SoTt { get; init; }
        public string Domain => S.Domain;
        /// <summary>
        /// A blank method is shown as a placeholder text instead of an empty cell.
        /// </summary>
        public string Method => string.IsNullOrWhiteSpace(S.DcvMethod) ? "(chưa chọn)" : S.DcvMethod;
        public string TrangThai => S.TrangThai;
        public string Description => S.Description;
    }

    /// <summary>
    /// Row adapter for the versions grid; BanDangChon reads V back from the selected row.
    /// </summary>
    private sealed class BanRow
    {
        public CertVersion V { get; init; } = null!;
        public int Version => V.Version;
        public string StatusText => V.StatusText;
        public string Serial => string.IsNullOrWhiteSpace(V.Serial) ? "(chưa có)" : V.Serial;
        public string Issuer => V.Issuer;
        public string TuText => V.ValidFrom?.ToString("dd/MM/yyyy") ?? "";
        public string DenText => V.ValidTill?.ToString("dd/MM/yyyy") ?? "";
        /// <summary>
        /// Unissued versions show nothing, expired ones a fixed label, others the day count
        /// followed by the word for days.
        /// </summary>
        public string ConText => !V.Issued ? "" : V.Expired ? "hết hạn" : V.DaysLeft + " ngày";
        public string Thumbprint => V.Thumbprint;
    }
}
