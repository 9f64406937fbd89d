using System.Text.Json;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Debug;
using CyreLor.Core.Engine;
using CyreLor.Core.Servers;

namespace CyreLor.App;

/// <summary>
/// Chế độ hỗ trợ/debug: chat 2 chiều với nhân viên, đề xuất + thực hiện thao tác
/// (khi đã được cho phép). Một phiên miễn phí mỗi đơn; chỉ gửi dữ liệu người dùng
/// tự chọn; thao tác làm xong tự gửi kết quả về máy chủ để nhân viên xem từ xa.
/// </summary>
public sealed class DebugForm : Form
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    private readonly AgentItem _item;
    private readonly DebugSession _phien;
    private readonly List<string> _tenMien;

    // Phần trên: trạng thái + chọn dữ liệu + xem trước.
    private readonly Label _trangThai, _phu, _moTaMuc;
    private readonly CheckedListBox _muc;
    private readonly CheckBox _kiemNgoai;
    private readonly TextBox _xemTruoc;
    private readonly Button _batDau, _gui, _thu, _quyen, _ketThuc;

    // Phần dưới: chat + đề xuất.
    private readonly RichTextBox _chat;
    private Font? _chuDam;   // tên người nhắn: một font cho mọi tin
    private readonly TextBox _nhap;
    private readonly ListView _deXuat;
    private readonly Button _chay, _tuChoi;
    private readonly System.Windows.Forms.Timer _hen;

    private Dictionary<string, object>? _duLieu;   // lựa chọn đã thu thập (gửi kèm khi chat)
    private bool _dangGui, _coQuyen, _daDong;

    public DebugForm(AgentItem item, AgentEngine engine, ConfigStore cfg)
    {
        _item = item; _engine = engine; _cfg = cfg;
        _phien = new DebugSession(engine.Api, item.OrderId);
        _tenMien = new List<string> { item.Domain };
        // The main domain comes first, then SAN names not already present, compared ignoring case.
        foreach (var t in item.San) if (!_tenMien.Contains(t, StringComparer.OrdinalIgnoreCase)) _tenMien.Add(t);

        Text = $"Hỗ trợ / Debug — {item.Domain} ({item.OrderId})";
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(Ui.Em(this, 78), Ui.Em(this, 44));
        MinimumSize = new Size(Ui.Em(this, 56), Ui.Em(this, 30));

        // ===== Trạng thái & bật phiên =====
        _trangThai = Ui.MakeLabel("Chưa mở phiên hỗ trợ.", bold: true);
        _phu = Ui.MakeLabel("", muted: true);
        _batDau = Ui.MakeButton("Bắt đầu phiên hỗ trợ", (_, _) => BatDauAsync(), primary: true);
        var dau = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Padding = new Padding(10, 8, 10, 4),
        };
        dau.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        dau.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var cot0 = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        cot0.Controls.Add(_trangThai); cot0.Controls.Add(_phu);
        dau.Controls.Add(cot0, 0, 0); dau.Controls.Add(_batDau, 1, 0);
        _phu.Text = "Mỗi đơn có MỘT phiên hỗ trợ miễn phí. Dữ liệu bạn chọn chỉ gửi kèm từng câu hỏi, máy chủ SeldaDex không lưu lại.";

        // ===== Chọn dữ liệu =====
        _muc = new CheckedListBox { Dock = DockStyle.Top, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        // Item order must match DebugCollector.DanhSach, because list positions index DanhSach
        // when showing descriptions and collecting codes.
        foreach (var m in DebugCollector.DanhSach) _muc.Items.Add(m.Ten, false);
        _muc.Height = Ui.Em(this, 10.5f);
        _moTaMuc = Ui.MakeLabel("", muted: true);
        _moTaMuc.Dock = DockStyle.Top;
        _moTaMuc.Padding = new Padding(0, 4, 0, 4);
        _moTaMuc.AutoSize = true;
        _muc.SelectedIndexChanged += (_, _) =>
        {
            int i = _muc.SelectedIndex;
            _moTaMuc.Text = i >= 0 ? DebugCollector.DanhSach[i].MoTa : "";
        };
        // ItemCheck is raised before the new state is applied, so the reset is posted to run
        // afterwards. Any change discards collected data, so what is sent always matches a fresh
        // preview.
        _muc.ItemCheck += (_, _) => BeginInvoke(() =>
        {
            _duLieu = null;
            _xemTruoc.Text = "(Đã đổi lựa chọn — bấm \"Thu thập và xem trước\".)";
        });

        _kiemNgoai = new CheckBox { Text = "Kiểm thêm từ bên ngoài (máy chủ SeldaDex kết nối tới tên miền)", AutoSize = true, Checked = true, Dock = DockStyle.Top };
        _thu = Ui.MakeButton("Thu thập và xem trước", (_, _) => ThuThapAsync());
        var thu = Ui.MakeRow(_thu) ;
        thu.Dock = DockStyle.Top;
        var tieuDe = Ui.MakeLabel("Dữ liệu gửi kèm (tự chọn từng mục):", bold: true);
        tieuDe.Dock = DockStyle.Top;

        _xemTruoc = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), TabStop = false,
            Text = "Chưa chọn dữ liệu nào. Bạn vẫn chat được mà không gửi dữ liệu.",
        };

        var coTrai = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 6, 6) };
        var grpXem = new GroupBox { Text = "Xem trước — đúng nội dung sẽ gửi", Dock = DockStyle.Fill, Padding = new Padding(6) };
        grpXem.Controls.Add(_xemTruoc);
        coTrai.Controls.Add(grpXem);
        coTrai.Controls.Add(thu);
        coTrai.Controls.Add(_kiemNgoai);
        coTrai.Controls.Add(_moTaMuc);
        coTrai.Controls.Add(_muc);
        coTrai.Controls.Add(tieuDe);

        // ===== Chat =====
        _chat = new RichTextBox
        {
            ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = SystemColors.Window,
        };
        _nhap = new TextBox
        {
            Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Mô tả vấn đề hoặc trả lời trợ lý… (Ctrl+Enter để gửi)",
        };
        // SuppressKeyPress keeps Ctrl+Enter from also inserting a newline.
        _nhap.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; await GuiAsync(); } };
        _gui = Ui.MakeButton("Gửi", (_, _) => GuiAsync(), primary: true);
        var khungGui = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        khungGui.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        khungGui.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        khungGui.Controls.Add(_nhap, 0, 0); khungGui.Controls.Add(_gui, 1, 0);

        var grpChat = new GroupBox { Text = "Trao đổi với hỗ trợ SeldaDex", Dock = DockStyle.Fill, Padding = new Padding(6) };
        grpChat.Controls.Add(_chat);

        // ===== Đề xuất =====
        _deXuat = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        _deXuat.Columns.Add("Mã", Ui.Em(this, 4));
        _deXuat.Columns.Add("Việc", Ui.Em(this, 26));
        _deXuat.Columns.Add("Trạng thái", Ui.Em(this, 9));
        _deXuat.SelectedIndexChanged += (_, _) => CapNhatNut();
        _chay = Ui.MakeButton("Chạy kiểm tra", (_, _) => ChayDeXuatAsync());
        _tuChoi = Ui.MakeButton("Từ chối", (_, _) => TuChoiAsync());
        var nutDeXuat = Ui.MakeRow(_chay, _tuChoi);
        var grpXuat = new GroupBox { Text = "Đề xuất của trợ lý", Dock = DockStyle.Fill, Padding = new Padding(6) };
        grpXuat.Controls.Add(_deXuat);

        var phai = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(6, 4, 10, 6),
        };
        phai.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        phai.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.Em(this, 5)));
        phai.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        phai.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        phai.Controls.Add(grpChat, 0, 0);
        phai.Controls.Add(khungGui, 0, 1);
        phai.Controls.Add(grpXuat, 0, 2);
        phai.Controls.Add(nutDeXuat, 0, 3);

        var tach = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        tach.Panel1.Controls.Add(coTrai);
        tach.Panel2.Controls.Add(phai);
        // SplitterDistance needs the final width, so it is set on Shown. A value the panel minimum
        // sizes reject throws and is ignored.
        Shown += (_, _) => { try { tach.SplitterDistance = (int)(tach.Width * 0.42); } catch { } };

        var goc = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        goc.Controls.Add(Ui.MakeButton("Đóng cửa sổ", (_, _) => Close()));
        _ketThuc = Ui.MakeButton("Kết thúc phiên", (_, _) => KetThucAsync());
        _quyen = Ui.MakeButton("Cho phép tự sửa 60 phút", (_, _) => DoiQuyenAsync());
        goc.Controls.Add(_ketThuc);
        goc.Controls.Add(_quyen);

        Controls.Add(tach);
        Controls.Add(goc);
        Controls.Add(dau);

        Shown += (_, _) =>
        {
            _xemTruoc.Select(0, 0);
            _muc.Focus();
        };

        // Polling starts only after a session has been opened.
        _hen = new System.Windows.Forms.Timer { Interval = 5000 };
        _hen.Tick += async (_, _) => await PollAsync();
        FormClosed += (_, _) => { _hen.Dispose(); _chuDam?.Dispose(); };

        CapNhatNut();
    }

    private async Task BatDauAsync()
    {
        try
        {
            _batDau.Enabled = false;
            var ses = await _phien.MoAsync();
            DocPhien(ses);
            Them("Hệ thống", "Đã mở phiên hỗ trợ. Hãy mô tả vấn đề (vd: \"trình duyệt báo chứng chỉ không tin cậy\"), chọn dữ liệu bên trái nếu muốn gửi kèm.");
            _hen.Start();
            await PollAsync();
        }
        catch (SeldaDexApiException e)
        {
            if (e.Code is "DEBUG_USED" or "DEBUG_CLOSED")
            {
                _daDong = true;
                _trangThai.Text = "Đơn này đã dùng phiên hỗ trợ miễn phí.";
            }
            Them("Hệ thống", e.Message);
            _batDau.Enabled = !_daDong;
        }
        catch (Exception e) { Them("Hệ thống", "Không mở được phiên: " + e.Message); _batDau.Enabled = true; }
        CapNhatNut();
    }

    // ------------------------------ Thu thập ------------------------------
    private async Task ThuThapAsync()
    {
        var chon = new List<string>();
        for (int i = 0; i < _muc.Items.Count; i++)
            if (_muc.GetItemChecked(i)) chon.Add(DebugCollector.DanhSach[i].Ma);
        if (chon.Count == 0) { _duLieu = null; _xemTruoc.Text = "Chưa chọn dữ liệu nào."; return; }

        _thu.Enabled = false;
        _xemTruoc.Text = "Đang thu thập…";
        try
        {
            var du = await DebugCollector.ThuThapAsync(chon, _tenMien, _engine.Iis, BiMat());
            _duLieu = du;
            _xemTruoc.Text = JsonSerializer.Serialize(du, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }).Replace("\n", Environment.NewLine);
        }
        catch (Exception e) { _duLieu = null; _xemTruoc.Text = "Không thu thập được: " + e.Message; }
        finally { _thu.Enabled = true; }
    }

    // ------------------------------ Chat ------------------------------
    private async Task GuiAsync()
    {
        string van = _nhap.Text.Trim();
        // This guard blocks overlapping sends and sends while no session is open. Data alone can
        // be sent with empty text.
        if (_dangGui || !_phien.DaMo || (van.Length == 0 && _duLieu == null)) return;
        _dangGui = true; CapNhatNut();
        try
        {
            if (van.Length > 0) Them("Bạn", van);
            if (_duLieu != null) Them("Bạn", "(gửi kèm dữ liệu: " + string.Join(", ", _duLieu.Keys) + ")");
            _nhap.Clear();
            Them("Hệ thống", "Đang chờ trợ lý trả lời…");
            // _duLieu is not cleared after sending, so the same data goes with every later message
            // until the selection changes.
            var kq = await _phien.ChatAsync(van, _duLieu, _kiemNgoai.Checked);
            if (kq.TryGetProperty("ai", out var ai) && ai.ValueKind == JsonValueKind.Object)
                Them("Trợ lý", Chuoi(ai, "text"));
            if (kq.TryGetProperty("note", out var note)) Them("Hệ thống", note.GetString() ?? "");
            if (kq.TryGetProperty("warning", out var canhBao)) Them("Hệ thống", canhBao.GetString() ?? "");
            if (kq.TryGetProperty("actions", out var acts) && acts.ValueKind == JsonValueKind.Array)
                foreach (var x in acts.EnumerateArray()) ThemDeXuat(x);
            if (kq.TryGetProperty("session", out var ses)) DocPhien(ses);
            await PollAsync();
        }
        catch (SeldaDexApiException e) when (e.Code == "DEBUG_QUEUED")
        {
            Them("Hệ thống", e.Message);
            _nhap.Text = van;   // chưa đúng lượt → giữ lại để gửi khi đến lượt
        }
        catch (Exception e) { Them("Hệ thống", "Gửi không được: " + e.Message); _nhap.Text = van; }
        finally { _dangGui = false; CapNhatNut(); }
    }

    private async Task PollAsync()
    {
        // After the session closes, polling makes no more requests.
        if (!_phien.DaMo || _daDong) return;
        try
        {
            var nk = await _phien.NhatKyAsync();
            if (nk.TryGetProperty("session", out var ses)) DocPhien(ses);
            if (nk.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    string from = Chuoi(it, "from");
                    string type = Chuoi(it, "type");
                    // Only staff chat lines and staff events are shown; other entries are ignored.
                    if (from == "nhanvien" && type == "chat")
                        Them("Nhân viên SeldaDex", Chuoi(it, "text"));
                    else if (from == "nhanvien" && type == "sukien")
                        Them("Hệ thống", Chuoi(it, "text"));
                }
            }
        }
        catch (SeldaDexApiException e) when (e.Code == "DEBUG_TOKEN")
        {
            // Đã có cửa sổ khác mở — dừng để tránh giật phiên qua lại.
            _hen.Stop();
            Them("Hệ thống", "Phiên đã được mở lại ở máy/cửa sổ khác — cửa sổ này dừng.");
        }
        catch { /* lỗi mạng tạm: bỏ qua, thử lại lần sau */ }
    }

    private void DocPhien(JsonElement s)
    {
        if (s.ValueKind != JsonValueKind.Object) return;
        // A closed status stops polling for good. Permission counts as granted only when
        // apply_until is a string; a missing or null value means none.
        bool daDongPhien = Chuoi(s, "status") == "closed";
        if (daDongPhien) { _daDong = true; _hen.Stop(); }
        _coQuyen = s.TryGetProperty("apply_until", out var au) && au.ValueKind == JsonValueKind.String;

        string trangThai = daDongPhien ? "Phiên đã đóng." : "Phiên hỗ trợ đang mở.";
        // The queue checks run in order: ok, then your_turn, then position. A missing eta_minutes
        // shows as 0.
        if (!daDongPhien && s.TryGetProperty("queue", out var q) && q.ValueKind == JsonValueKind.Object)
        {
            if (q.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True)
                trangThai = "Đang được hỗ trợ.";
            else if (q.TryGetProperty("your_turn", out var denLuot) && denLuot.ValueKind == JsonValueKind.True)
                trangThai = "Đã đến lượt bạn — gửi câu hỏi để bắt đầu.";
            else if (q.TryGetProperty("position", out var vt) && vt.ValueKind == JsonValueKind.Number)
                trangThai = $"Đang chờ: vị trí {vt.GetInt32()}, khoảng {(q.TryGetProperty("eta_minutes", out var ph) ? ph.GetInt32() : 0)} phút. Chờ không tính lượt.";
        }
        if (s.TryGetProperty("staff_takeover", out var st) && st.ValueKind == JsonValueKind.True)
            trangThai += " Nhân viên SeldaDex đang trực tiếp hỗ trợ.";
        _trangThai.Text = trangThai;
        _quyen.Text = _coQuyen ? "Thu hồi quyền tự sửa" : "Cho phép tự sửa 60 phút";
        CapNhatNut();
    }

    private async Task DoiQuyenAsync()
    {
        // Confirmation is asked only when granting. Revoking sends 0 minutes without asking.
        if (!_coQuyen && !Ui.Confirm(
            "Cho phép trợ lý đề xuất và agent THỰC HIỆN thao tác sửa cấu hình trên máy này trong 60 phút?\n" +
            "Mỗi thao tác vẫn hiện ra để bạn duyệt, có sao lưu và hoàn tác. Thu hồi được bất cứ lúc nào.", null))
            return;
        try
        {
            var ses = await _phien.QuyenSuaAsync(_coQuyen ? 0 : 60);
            DocPhien(ses);
            // The message follows the state the server returned through DocPhien, not the
            // requested one.
            Them("Hệ thống", _coQuyen ? "Đã cho phép tự sửa 60 phút." : "Đã thu hồi quyền tự sửa.");
        }
        catch (Exception e) { Them("Hệ thống", e.Message); }
    }

    private async Task KetThucAsync()
    {
        if (!Ui.Confirm("Kết thúc phiên hỗ trợ? Mỗi đơn chỉ có một phiên — đã kết thúc thì không mở lại được.", null)) return;
        try
        {
            var ses = await _phien.DongAsync();
            DocPhien(ses);
            Them("Hệ thống", "Đã kết thúc phiên. Cảm ơn bạn.");
        }
        catch (Exception e) { Them("Hệ thống", e.Message); }
    }

    // ------------------------------ Đề xuất ------------------------------
    private void ThemDeXuat(JsonElement a)
    {
        var dong = new ListViewItem(new[]
        {
            Chuoi(a, "code"), Chuoi(a, "name") + (Chuoi(a, "why").Length > 0 ? " — " + Chuoi(a, "why") : ""),
            "chờ bạn",
        }) { Tag = a.Clone() };
        _deXuat.Items.Add(dong);
    }

    private JsonElement? DeXuatChon() => _deXuat.SelectedItems.Count == 1 ? (JsonElement?)_deXuat.SelectedItems[0].Tag : null;

    private async Task ChayDeXuatAsync()
    {
        if (DeXuatChon() is not { } a) return;
        var dong = _deXuat.SelectedItems[0];
        string ma = Chuoi(a, "code");
        // The id may be a JSON number or a string, and ToString covers both. A missing or
        // unparsable id gives 0, and the result is then not reported.
        long.TryParse(a.TryGetProperty("id", out var idEl) ? idEl.ToString() : "0", out var lenhId);

        // Chỉ chạy sẵn những thao tác KHÔNG đổi cấu hình máy.
        bool chiDoc = a.TryGetProperty("read_only", out var roEl) && roEl.ValueKind == JsonValueKind.True;
        // Actions not marked read_only are never executed here, and the row stays "chờ bạn".
        if (!chiDoc)
        {
            Ui.Info($"Thao tác sửa máy ({ma}) sẽ có ở bản agent sau. Hiện bạn có thể làm theo hướng dẫn trong khung trao đổi.", null);
            return;
        }

        _chay.Enabled = false;
        dong.SubItems[2].Text = "đang chạy";
        bool thanh = true;
        string ketQua;
        try
        {
            switch (ma)
            {
                case "K1":   // kiểm chuỗi từ bên ngoài
                {
                    string ten = a.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object
                        ? Chuoi(p, "ten_mien") : "";
                    // Example: with no ten_mien parameter, "*.example.com" becomes "example.com".
                    string d = ten.Length > 0 ? ten : _item.Domain.TrimStart('*', '.');
                    var kqXa = await _phien.KiemNgoaiAsync(d);
                    ketQua = kqXa.ToString();
                    break;
                }
                case "K2":   // kiểm TLS tại máy
                {
                    var kq = new List<string>();
                    // At most five non-wildcard names are tested, one after another.
                    foreach (var d in _tenMien.Where(x => !x.StartsWith("*.")).Take(5))
                        kq.Add((await TlsTester.TestAsync(d, 443)).Summary());
                    ketQua = kq.Count > 0 ? string.Join("\n", kq) :
                        "Đơn chỉ có tên miền wildcard — chọn mục \"Kiểm TLS từ chính máy này\" để kiểm theo tên thật.";
                    break;
                }
                case "P1":   // xem chủ cổng 80/443
                    ketQua = PortOwner.Summary(443) + "\n" + PortOwner.Summary(80);
                    break;
                default:
                    ketQua = "Không biết thao tác " + ma;
                    thanh = false;
                    break;
            }
        }
        catch (Exception e) { ketQua = e.Message; thanh = false; }

        Them("Agent", ma + ": " + ketQua);
        dong.SubItems[2].Text = thanh ? "xong" : "lỗi";
        try { if (lenhId > 0) await _phien.BaoKetQuaAsync(lenhId, thanh, ketQua, false); }
        catch (Exception e) { Them("Hệ thống", "Không báo được kết quả: " + e.Message); }
        CapNhatNut();
    }

    private async Task TuChoiAsync()
    {
        if (DeXuatChon() is not { } a) return;
        var dong = _deXuat.SelectedItems[0];
        long.TryParse(a.TryGetProperty("id", out var idEl) ? idEl.ToString() : "0", out var id);
        // The row is marked rejected only after the report succeeds, or straight away when the id
        // is 0.
        try { if (id > 0) await _phien.BaoKetQuaAsync(id, false, "", true); dong.SubItems[2].Text = "đã từ chối"; }
        catch (Exception e) { Them("Hệ thống", e.Message); }
        CapNhatNut();
    }

    // ------------------------------ Tiện ích ------------------------------
    private IReadOnlyCollection<string> BiMat()
    {
        // The order PINs plus the API key, when set, are handed to DebugCollector alongside the
        // collected data.
        var ds = new List<string>(_cfg.OrderPins);
        if (!string.IsNullOrWhiteSpace(_cfg.ApiKey)) ds.Add(_cfg.ApiKey);
        return ds;
    }

    private void Them(string ai, string noiDung)
    {
        if (string.IsNullOrWhiteSpace(noiDung)) return;
        // Empty text is dropped. Calls from other threads are posted to the UI thread.
        if (InvokeRequired) { BeginInvoke(() => Them(ai, noiDung)); return; }
        _chat.SelectionStart = _chat.TextLength;
        // The bold font is created once, reused for every message and disposed when the form
        // closes.
        _chat.SelectionFont = _chuDam ??= new Font(Font, FontStyle.Bold);
        _chat.SelectionColor = ai switch
        {
            "Trợ lý" => Color.FromArgb(8, 124, 43),
            "Nhân viên SeldaDex" => Color.FromArgb(20, 90, 160),
            "Hệ thống" => SystemColors.GrayText,
            _ => SystemColors.WindowText,
        };
        _chat.AppendText($"{ai} · {DateTime.Now:HH:mm}\n");
        _chat.SelectionFont = Font;
        _chat.SelectionColor = SystemColors.WindowText;
        _chat.AppendText(noiDung.Trim() + "\n\n");
        _chat.ScrollToCaret();
    }

    private void CapNhatNut()
    {
        bool mo = _phien.DaMo && !_daDong;
        _batDau.Visible = !_phien.DaMo && !_daDong;
        _gui.Enabled = mo && !_dangGui;
        _nhap.Enabled = mo;
        _quyen.Enabled = mo;
        _ketThuc.Enabled = mo;
        // The status text doubles as the action state. Run and reject are enabled only for one
        // selected row still showing "chờ bạn", so renaming those strings changes button
        // behaviour.
        bool choLua = _deXuat.SelectedItems.Count == 1 && _deXuat.SelectedItems[0].SubItems[2].Text == "chờ bạn";
        _chay.Enabled = mo && choLua;
        _tuChoi.Enabled = mo && choLua;
        _chay.Text = DeXuatChon() is { } a && a.TryGetProperty("read_only", out var ro) && ro.ValueKind == JsonValueKind.True
            ? "Chạy kiểm tra" : "Thực hiện…";
    }

    private static string Chuoi(JsonElement e, string ten)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(ten, out var v)) return "";
        // Non-string values return their raw JSON text, so a number 42 gives "42".
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }
}
