/*
 * Builds a modal, tabbed settings dialog that edits the shared configuration object
 * (`cfg.Current`) and the secrets held on `ConfigStore`. The constructor first builds every tab,
 * then takes a text snapshot of the config file, then calls `Load` to copy config values into the
 * controls. `Save` copies them back, writes through `ConfigStore.Save` and closes with OK. Several
 * test buttons write part of the config to disk straight away so the engine's clients can try it.
 * `HoanNguyen`, hooked to `FormClosing`, puts the snapshot file back unless the Save button ran.
 * `Load` must run after the tab builders, because `TabExchange` adds the Exchange service items
 * that `Load` then checks.
 */
#nullable enable
using System.Diagnostics;
using System.ServiceProcess;
using CyreLor.Core;
using CyreLor.Core.Apps;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.Servers;
using Config = CyreLor.Core.Config;
using Certificates = CyreLor.Core.Certificates;

namespace CyreLor.App;

/// <summary>Màn cấu hình — đủ mọi "nút vặn" của dịch vụ.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Store that owns persistence. Every write path in this form ends in `_cfg.Save()`, and API
    /// key, tokens and passwords are read and written through it rather than through `_c`.
    /// </summary>
    private readonly Config.ConfigStore _cfg;
    private readonly AgentEngine _engine;
    /// <summary>
    /// Captured once in the constructor as `cfg.Current`. `Save` and the test buttons change this
    /// object in place, then persist it through `_cfg`.
    /// </summary>
    private readonly Config.AppConfig _c;

    // API
    private readonly TextBox _apiKey = Ui.MakeText("", password: true, height: 34);
    /// <summary>
    /// Holds the API base URL. `Save` replaces a blank entry with a built-in default instead of
    /// storing an empty string.
    /// </summary>
    private readonly TextBox _apiUrl = Ui.MakeText("", height: 34);
    /// <summary>
    /// Order ID for PIN mode. `ThuPinAsync` fills it or clears it, and `Save` keeps it only when
    /// exactly one PIN was entered.
    /// </summary>
    private readonly TextBox _pinOrder = Ui.MakeText("", height: 12);
    /// <summary>
    /// PIN entry box. `TabApi` turns it into a multi-line box, and `Load` fills it with one PIN per
    /// line.
    /// </summary>
    private readonly TextBox _pinMa = Ui.MakeText("", height: 34);
    /// <summary>
    /// Shows the result of `ThuPinAsync`: red for failure, gray while waiting, green once orders
    /// were found.
    /// </summary>
    private readonly Label _pinInfo = Ui.MakeLabel("", gray: true);
    /// <summary>
    /// Filled by the API connection test with either account details or the error message.
    /// </summary>
    private readonly Label _apiInfo = Ui.MakeLabel("", gray: true);

    // Lịch
    private readonly TextBox _dailyAt = Ui.MakeText("", height: 6);
    /// <summary>
    /// Range 5–1440 minutes. `Load` clamps the stored interval into it, because
    /// `NumericUpDown.Value` throws when set outside Minimum/Maximum.
    /// </summary>
    private readonly NumericUpDown _scanEvery = new() { Minimum = 5, Maximum = 1440, Width = 80 };

    // Chứng chỉ
    private readonly ComboBox _keyMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Days before expiry at which reissue is sent, 1–90. `Load` clamps the stored value the same
    /// way.
    /// </summary>
    private readonly NumericUpDown _reissueDays = new() { Minimum = 1, Maximum = 90, Width = 80 };

    // Thông tin mua (nhà phát hành)
    private readonly TextBox _lhFirst = Ui.MakeText("", height: 12), _lhLast = Ui.MakeText("", height: 12);
    private readonly TextBox _lhEmail = Ui.MakeText("", height: 20), _lhPhone = Ui.MakeText("", height: 12);
    private readonly TextBox _lhAddr = Ui.MakeText("", height: 26), _lhCity = Ui.MakeText("", height: 12),
        _lhRegion = Ui.MakeText("", height: 12), _lhPostal = Ui.MakeText("", height: 8);
    private readonly TextBox _dnName = Ui.MakeText("", height: 26), _dnTax = Ui.MakeText("", height: 12),
        _dnDiv = Ui.MakeText("", height: 12), _dnPhone = Ui.MakeText("", height: 12),
        _dnAddr = Ui.MakeText("", height: 26), _dnCity = Ui.MakeText("", height: 12),
        _dnRegion = Ui.MakeText("", height: 12), _dnPostal = Ui.MakeText("", height: 8);
    /// <summary>
    /// Bound to `Cert.AutoReissue` in both `Load` and `Save`.
    /// </summary>
    private readonly CheckBox _autoReissue = new() { Text = "Tự gửi cấp lại khi sắp hết hạn", AutoSize = true };
    private readonly CheckBox _autoInstall = new() { Text = "Tự cài chứng chỉ mới khi cấp xong", AutoSize = true };
    /// <summary>
    /// Holds the key lengths "2048", "3072" and "4096". They are added in `Load`, and `Save` parses
    /// the selected text back to an int.
    /// </summary>
    private readonly ComboBox _keySize = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private readonly TextBox _csrO = Ui.MakeText("", height: 26), _csrOu = Ui.MakeText("", height: 26),
        _csrL = Ui.MakeText("", height: 16), _csrSt = Ui.MakeText("", height: 12),
        _csrC = Ui.MakeText("", height: 5), _csrEmail = Ui.MakeText("", height: 20);
    /// <summary>
    /// Its two items, added in `Load`, map by index onto `RenewMode` values.
    /// </summary>
    private readonly ComboBox _renewMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Warning lead time for order expiry, 1–180 days, clamped on load.
    /// </summary>
    private readonly NumericUpDown _renewDays = new() { Minimum = 1, Maximum = 180, Width = 80 };
    /// <summary>
    /// Per-order auto-renew spending cap, 0 to one billion, stepped by 100000. `Save` stores it as
    /// a long.
    /// </summary>
    private readonly NumericUpDown _renewMax = new() { Minimum = 0, Maximum = 1000000000, Increment = 100000, Width = 140 };
    /// <summary>
    /// Monthly spending cap with the same 0 to one billion range, stepped by 500000.
    /// </summary>
    private readonly NumericUpDown _renewMonthly = new() { Minimum = 0, Maximum = 1000000000, Increment = 500000, Width = 140 };

    // DCV
    private readonly CheckBox _dcvEnabled = new() { Text = "Tự xác thực tên miền", AutoSize = true };
    /// <summary>
    /// Checked means the DCV order list saved by `Save` starts with "http"; unchecked means it
    /// starts with "dns".
    /// </summary>
    private readonly CheckBox _dcvHttp = new() { Text = "Ưu tiên xác thực bằng file HTTP", AutoSize = true };
    private readonly CheckBox _cfEnabled = new() { Text = "Dùng Cloudflare để tạo bản ghi CNAME", AutoSize = true };
    /// <summary>
    /// Cloudflare token. It is read from and written to `_cfg.CloudflareToken`, not `_c`.
    /// </summary>
    private readonly TextBox _cfToken = Ui.MakeText("", password: true, height: 34);
    /// <summary>
    /// Automatic DCV attempts, 1–50, clamped on load.
    /// </summary>
    private readonly NumericUpDown _dcvAttempts = new() { Minimum = 1, Maximum = 50, Width = 80 };
    /// <summary>
    /// Minutes between DCV rechecks, 5–240, clamped on load.
    /// </summary>
    private readonly NumericUpDown _dcvInterval = new() { Minimum = 5, Maximum = 240, Width = 80 };
    /// <summary>
    /// Two-column grid of domain and web-root path. `Save` reads its cells by index 0 and 1, so
    /// column order matters.
    /// </summary>
    private readonly DataGridView _webRoots = new();

    // Server
    private readonly CheckBox _iisEnabled = new() { Text = "Quản lý IIS", AutoSize = true };
    private readonly CheckBox _iisCreate = new() { Text = "Tự tạo binding https nếu site chưa có", AutoSize = true };
    private readonly CheckBox _iisSni = new() { Text = "Dùng SNI", AutoSize = true };
    private readonly CheckBox _legacyChain = new() { Text = "Chuỗi tương thích thiết bị cũ (Mac/iPhone/Android đời cũ)", AutoSize = true };
    /// <summary>
    /// Indented by its left margin under the legacy-chain box. It is only enabled while that box is
    /// checked; see the handler wired in `Load`.
    /// </summary>
    private readonly CheckBox _compatNoAutoUpdate = new() { Text = "Tắt tự cập nhật gốc của Windows (khuyến nghị — Windows có thể tự bật lại gốc 2022)", AutoSize = true, Margin = new Padding(24, 3, 3, 3) };
    /// <summary>
    /// Comma-separated list of site names. `Save` splits it on commas only.
    /// </summary>
    private readonly TextBox _iisExclude = Ui.MakeText("", height: 34);
    private readonly CheckBox _pleskEnabled = new() { Text = "Quản lý Plesk (tự phát hiện)", AutoSize = true };
    private readonly TextBox _pleskUrl = Ui.MakeText("", height: 26);
    private readonly TextBox _pleskKey = Ui.MakeText("", password: true, height: 26);
    private readonly TextBox _pleskUser = Ui.MakeText("", height: 16);
    private readonly TextBox _pleskPass = Ui.MakeText("", password: true, height: 16);
    /// <summary>
    /// `CheckOnClick` toggles an item on a single click. Its items are added in `TabExchange`, and
    /// their checked state is set in `Load`.
    /// </summary>
    private readonly CheckedListBox _exServices = new() { Height = 120, Width = 220, CheckOnClick = true };
    private readonly CheckBox _exSmtpSafe = new() { Text = "Chỉ bật SMTP khi chứng chỉ phủ đủ tên miền (khuyến nghị)", AutoSize = true };
    private readonly CheckBox _exRestartIis = new() { Text = "Khởi động lại IIS sau khi gán (Microsoft khuyến nghị cho OWA)", AutoSize = true };
    /// <summary>
    /// Set once in `TabExchange` from the Exchange detection result.
    /// </summary>
    private readonly Label _exInfo = Ui.MakeLabel("", gray: true);

    // Ứng dụng khác
    private readonly CheckBox _appMDaemon = new() { Text = "MDaemon Email Server", AutoSize = true };
    private readonly CheckBox _appFileZilla = new() { Text = "FileZilla Server (FTPS)", AutoSize = true };
    private readonly CheckBox _appRdp = new() { Text = "Remote Desktop (RDP/RDS)", AutoSize = true };
    private readonly CheckBox _appSql = new() { Text = "Microsoft SQL Server", AutoSize = true };
    private readonly CheckBox _appHook = new() { Text = "Xuất tệp + chạy lệnh (Apache, Tomcat, ứng dụng khác)", AutoSize = true };
    private readonly TextBox _hookDir = Ui.MakeText("", height: 30);
    private readonly TextBox _hookCmd = Ui.MakeText("", height: 30);
    /// <summary>
    /// Set once in `TabApps` from the app detection results.
    /// </summary>
    private readonly Label _appsDetected = Ui.MakeLabel("", gray: true);

    // Telegram
    private readonly CheckBox _tgEnabled = new() { Text = "Bật thông báo Telegram", AutoSize = true };
    private readonly TextBox _tgToken = Ui.MakeText("", password: true, height: 34);
    /// <summary>
    /// Editable drop-down, so a chat ID can be typed as well as picked. `SaveTelegram` accepts
    /// either form.
    /// </summary>
    private readonly ComboBox _tgChat = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 320 };
    private readonly CheckBox _tgSuccess = new() { Text = "Báo cả khi thành công", AutoSize = true };
    private readonly CheckBox _tgCommands = new() { Text = "Cho phép ra lệnh từ Telegram (/danhsach, /caplai, /caidat…)", AutoSize = true };
    /// <summary>
    /// Extra chat IDs. `SaveTelegram` splits them on comma, semicolon or space.
    /// </summary>
    private readonly TextBox _tgAllowed = Ui.MakeText("", height: 30);

    // Dịch vụ
    private readonly Label _svcStatus = Ui.MakeLabel("", gray: true);

    /// <summary>
    /// The order is fixed: set fields and form metrics, build the tabs, snapshot the config file,
    /// add the buttons, then call `Load` to fill the controls.
    /// </summary>
    public SettingsForm(Config.ConfigStore cfg, AgentEngine engine)
    {
        _cfg = cfg;
        _engine = engine;
        // Later edits all go into this same object. `HoanNguyen` restores only the file text and
        // then asks the store to reload.
        _c = cfg.Current;

        Text = "Cấu hình — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        // Font is set before `Size`, `MinimumSize` and `CoTheoChu`, which all size things relative
        // to this form.
        Font = Ui.BaseFont(_c.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(Ui.Em(this, 64), Ui.Em(this, 42));
        MinimumSize = new Size(Ui.Em(this, 52), Ui.Em(this, 32));
        // Replaces the fixed pixel widths given in the field initialisers.
        CoTheoChu();

        // Tabs are created in a fixed order, and that order is the on-screen tab order.
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(Ui.Em(this, 0.8f), Ui.Em(this, 0.4f)) };
        tabs.TabPages.Add(TabApi());
        tabs.TabPages.Add(TabCert());
        tabs.TabPages.Add(TabLienHe());
        tabs.TabPages.Add(TabDcv());
        tabs.TabPages.Add(TabServers());
        // `TabExchange` adds the service items that `Load` later checks, so it must run before
        // `Load`.
        tabs.TabPages.Add(TabExchange());
        tabs.TabPages.Add(TabApps());
        tabs.TabPages.Add(TabTelegram());
        tabs.TabPages.Add(TabService());

        // Chụp cấu hình để hoàn nguyên nếu đóng mà không Lưu: các nút kiểm tra ghi cấu hình ngay.
        try { _banChup = File.Exists(_cfg.FilePath) ? File.ReadAllText(_cfg.FilePath) : null; } catch { _banChup = null; }

        // Nút (gắn chặt đáy)
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // `_daLuu` is set before `Save` because `Save` calls `Close`. That close raises
        // `FormClosing`, and `HoanNguyen` would otherwise overwrite the file it just wrote with
        // the old snapshot.
        bottom.Controls.Add(Ui.MakeButton("Lưu", (_, _) => { _daLuu = true; Save(); }, accent: true));
        // Closing with Cancel leaves `_daLuu` false, so `FormClosing` reverts any writes made by
        // the test buttons.
        bottom.Controls.Add(Ui.MakeButton("Đóng", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));
        // Also runs when the window is closed from the title bar, not only through the Close
        // button.
        FormClosing += (_, _) => HoanNguyen();

        // The Fill-docked tab control is added before the bottom-docked button bar, so the bar
        // keeps its strip and the tabs take the remaining space.
        Controls.Add(tabs);
        Controls.Add(bottom);

        // Runs last so every control and every list item that `Load` fills or checks already
        // exists.
        Load();
    }

    /// <summary>
    /// Config file text as it was when the dialog opened. It is null when the file did not exist or
    /// could not be read, and then no revert is attempted.
    /// </summary>
    private string? _banChup;
    /// <summary>
    /// Set to true only by the Save button, just before `Save` runs.
    /// </summary>
    private bool _daLuu;

    /// <summary>Nút/ô kích cỡ cố định vẽ bằng dp cao DPI là bóp hết chữ — chỉnh theo chữ trên màn.</summary>
    private void CoTheoChu()
    {
        // Numeric boxes get a width of 5.5 from `Ui.Em`, and the two money boxes get 9.5,
        // replacing the widths set in the initialisers.
        foreach (Control o in new Control[] { _scanEvery, _reissueDays, _renewDays, _dcvAttempts, _dcvInterval })
            o.Width = Ui.Em(this, 5.5f);
        foreach (Control o in new Control[] { _renewMax, _renewMonthly }) o.Width = Ui.Em(this, 9.5f);
        _keySize.Width = Ui.Em(this, 7);
        _keyMode.Width = Ui.Em(this, 17);
        _renewMode.Width = Ui.Em(this, 17);
        _tgChat.Width = Ui.Em(this, 21);
        _exServices.Width = Ui.Em(this, 15);
        // The Exchange list's height is also recomputed, not only its width.
        _exServices.Height = Ui.Em(this, 8);
    }

    /// <summary>
    /// Puts the config file back to its state when the dialog opened, unless Save was pressed.
    /// </summary>
    private void HoanNguyen()
    {
        // Nothing to undo after a save, or when there is no snapshot.
        if (_daLuu || _banChup == null) return;
        try
        {
            // A missing file reads as null. A null never equals the non-null snapshot, so that
            // case is also restored.
            var now = File.Exists(_cfg.FilePath) ? File.ReadAllText(_cfg.FilePath) : null;
            // When the file text is unchanged there is no write and no reload.
            if (now == _banChup) return;
            File.WriteAllText(_cfg.FilePath, _banChup);
            // Reloads so the store's in-memory state matches the restored file, not the values the
            // test buttons wrote.
            _cfg.Load();
            AppLog.Info("Đóng Cấu hình mà không Lưu — đã trả cấu hình về như trước.", "gui");
        }
        catch (Exception ex) { AppLog.Debug("Không hoàn nguyên được cấu hình: " + ex.Message, "gui"); }
    }

    // ------------------------------------------------------------------ helpers

    private static TabPage Page(string title, params Control[] rows)
    {
        // Each tab scrolls on its own. The inner panel stacks the rows in one column without
        // wrapping and also scrolls.
        var page = new TabPage(title) { Padding = new Padding(10), AutoScroll = true };
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        foreach (var row in rows)
        {
            // Every row's margin is overwritten, so any margin a caller set on a row passed in
            // here is lost.
            row.Margin = new Padding(0, 4, 0, 4);
            panel.Controls.Add(row);
        }
        page.Controls.Add(panel);
        return page;
    }

    private static Control Line(params Control[] controls)
    {
        // A horizontal strip that wraps onto the next line when the tab is too narrow.
        var fl = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = true, Margin = new Padding(0, 2, 0, 2) };
        // Every child gets an 8-pixel right gap, which overrides its own margin.
        foreach (var c in controls) { c.Margin = new Padding(0, 3, 8, 3); fl.Controls.Add(c); }
        return fl;
    }

    /// <summary>Khớp độ rộng ô chọn với chữ dài nhất trong danh sách.</summary>
    private static void VuaChu(ComboBox o, int toiThieu = 0)
    {
        // Width needed is the widest item's text width, or `toiThieu` if that is larger. For
        // example, a widest item of 200 px with `toiThieu` 60 gives 200, plus the scrollbar width
        // and 28 px of slack.
        int need = toiThieu;
        foreach (object? muc in o.Items)
        {
            // A null item is measured as empty text.
            int w = TextRenderer.MeasureText(muc?.ToString() ?? "", o.Font).Width;
            if (w > need) need = w;
        }
        need += SystemInformation.VerticalScrollBarWidth + 28;
        o.Width = need;
        // The drop-down list is widened to the same value so long items are not cut off when it
        // opens.
        o.DropDownWidth = need;
    }

    /// <summary>Dòng gồm nhãn bên trái và các ô nhập bên phải.</summary>
    private Control Dong(string nhan, params Control[] o)
    {
        // The outer row does not wrap, so the label always stays to the left of its inputs. The
        // inner panel wraps instead.
        var dong = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        var ten = Ui.MakeLabel(nhan);
        ten.AutoSize = false;
        // Every caption has the same fixed width and is right-aligned, so inputs line up across
        // rows.
        ten.Width = Ui.Em(this, 16);
        ten.Height = Ui.Em(this, 1.7f);
        ten.TextAlign = ContentAlignment.MiddleRight;
        ten.Margin = new Padding(0, 3, 12, 3);
        dong.Controls.Add(ten);
        var phai = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        foreach (var c in o)
        {
            // A Label that follows other controls gets a 10-pixel left gap from the input before
            // it. The first control sits flush against the caption.
            c.Margin = new Padding(c is Label && phai.Controls.Count > 0 ? 10 : 0, 3, 8, 3);
            if (c is Label lb) { lb.AutoSize = true; lb.Padding = new Padding(0, 2, 0, 0); }   // nhãn bé phải thẳng hàng đáy ô nhập
            phai.Controls.Add(c);
        }
        dong.Controls.Add(phai);
        return dong;
    }

    // ------------------------------------------------------------------ tabs

    private TabPage TabApi()
    {
        // Mã PIN: app TỰ tách được đường dẫn dán cả nguyên cụm — cho ô rộng và xuống 4 dòng để thấy rõ.
        _pinMa.Multiline = true;
        _pinMa.WordWrap = false;
        _pinMa.ScrollBars = ScrollBars.Horizontal;
        _pinMa.Height = Ui.Em(this, 4.4f);
        // The typed key and URL are saved to disk before the call. If the dialog then closes
        // without Save, `HoanNguyen` reverts that write.
        var test = Ui.MakeButton("Kiểm tra kết nối", async (_, _) =>
        {
            _cfg.ApiKey = _apiKey.Text.Trim();
            _c.Api.BaseUrl = _apiUrl.Text.Trim();
            _cfg.Save();
            try
            {
                // On success, the balance is shown with `N0` grouping and no decimals. Sub-account
                // count is added only for agent accounts.
                var acc = await _engine.Api.GetAccountAsync();
                _apiInfo.Text = $"OK: {acc.Name} <{acc.Email}> · vai trò {acc.Role} · nhóm {acc.GroupName} · số dư {acc.Balance:N0}đ"
                              + (acc.IsAgent ? $" · {acc.Customers.Count} tài khoản con (đơn của họ cũng quản lý được)" : "");
            }
            catch (Exception ex) { _apiInfo.Text = "Lỗi: " + ex.Message; }
        });
        // The page has two alternatives: an account API key, and PIN entries handled by
        // `ThuPinAsync`.
        return Page("Kết nối SeldaDex",
            Ui.MakeLabel("Cách 1 — API key của tài khoản (quản lý mọi đơn):", bold: true),
            Ui.MakeLabel("Lấy ở trang Tài khoản → API trên seldadex.com.", gray: true),
            Line(_apiKey, Ui.MakeButton("Hiện", (s, _) => { _apiKey.UseSystemPasswordChar = !_apiKey.UseSystemPasswordChar; })),
            Ui.MakeLabel("Địa chỉ API:"),
            _apiUrl,
            Line(test),
            _apiInfo,
            Ui.MakeLabel("Nếu tài khoản là đại lý, app quản lý cả đơn của các tài khoản con.", gray: true),

            // -------- Mã PIN: phần dành riêng cho máy chỉ được phép đụng vào một số website
            Ui.MakeLabel(""),
            Ui.MakeLabel("Cách 2 — mã PIN quản lý (chỉ những đơn được khai):", bold: true),
            Ui.MakeLabel("Dùng cho máy chỉ chạy vài website: máy đó không thấy được các đơn khác, không xem được số dư"
                         + " và không mua được gì. Mã PIN in ở trang chi tiết đơn hàng.", gray: true),
            Dong("Mã PIN hoặc link:", _pinMa, Ui.MakeButton("Kiểm tra", async (_, _) => await ThuPinAsync())),
            Dong("Mã đơn:", _pinOrder, Ui.MakeLabel("(tự điền khi chỉ có một mã PIN)")),
            _pinInfo,
            Ui.MakeLabel("Mỗi đơn một dòng — khai bao nhiêu đơn cũng được, miễn cùng một tài khoản."
                         + " Dán thẳng đường dẫn trên web cũng được (https://seldadex.com/DatMua/?pin=xxxxx) — app tự tách mã và tự tìm ra đơn."
                         + " Bỏ trống nếu đã dùng API key ở trên.", gray: true));
    }

    /// <summary>Tách và KIỂM mã PIN dán vào có đúng không, rồi tìm ra số đơn của từng mã một cách tự động.</summary>
    private async Task ThuPinAsync()
    {
        // The raw text is kept because the order-ID extraction below reads it, not the normalised
        // list.
        var raw = _pinMa.Text;
        var list = Config.ConfigStore.TachDanhSachPin(raw);
        // When no PIN comes out of the text, only the label changes. The config is neither touched
        // nor saved.
        if (list.Count == 0)
        {
            _pinInfo.Text = "Không tìm thấy mã PIN nào trong nội dung vừa dán.";
            _pinInfo.ForeColor = Color.Firebrick;
            return;
        }
        // Replaces the pasted text with the entries from the list, one per line.
        _pinMa.Text = string.Join(Environment.NewLine, list);   // hiện lại mã đã tách
        // With a single PIN, the order box is prefilled from the raw text; with several, it is
        // cleared.
        _pinOrder.Text = list.Count == 1 ? Config.ConfigStore.TachMaDon(raw) : "";
        Cursor = Cursors.WaitCursor;
        _pinInfo.Text = "Đang hỏi máy chủ…";
        _pinInfo.ForeColor = SystemColors.GrayText;
        // Previous key, PIN list and order are kept so the inner catch can write them back if the
        // trial fails.
        var keyCu = _cfg.ApiKey; var pinCu = _cfg.OrderPin; var donCu = _c.Api.PinOrder;
        try
        {
            // Thử bằng PIN (bỏ API key); tra được thì giữ PIN, lỗi thì trả lại như cũ.
            _cfg.ApiKey = "";
            // Multiple PINs are stored as one comma-joined string.
            _cfg.OrderPin = string.Join(",", list);
            _c.Api.PinOrder = list.Count == 1 ? _pinOrder.Text.Trim() : "";
            _cfg.Save();
            try
            {
                // Called before fetching orders under the new credentials.
                _engine.Api.XoaNhoTam();
                var orders = await _engine.Api.GetOrdersAsync();
                // An empty reply is turned into an exception so the restore path below runs.
                if (orders.Count == 0) throw new Exception("Máy chủ không trả về đơn nào.");
                if (orders.Count == 1)
                {
                    // A single order fixes the order box to that order's ID.
                    _pinOrder.Text = orders[0].OrderId;
                    _pinInfo.Text = $"Nhận ra đơn {orders[0].OrderId} — {orders[0].Domain}. Máy này sẽ chỉ quản lý đơn đó.";
                }
                else
                {
                    _pinOrder.Text = "";
                    // At most six orders are listed by ID and domain. For example, nine orders
                    // show six entries followed by "…", while the count still reads 9.
                    var dsDon = string.Join(", ", orders.Take(6).Select(o => o.OrderId + " (" + o.Domain + ")"));
                    _pinInfo.Text = $"Nhận ra {orders.Count} đơn: {dsDon}{(orders.Count > 6 ? "…" : "")}. Máy này chỉ quản lý bấy nhiêu đơn.";
                }
                _pinInfo.ForeColor = Color.SeaGreen;
            }
            catch
            {
                // Restores the previous credentials and saves them, then rethrows so the outer
                // catch can show the message in red.
                _cfg.ApiKey = keyCu; _cfg.OrderPin = pinCu; _c.Api.PinOrder = donCu;
                _cfg.Save();
                throw;
            }
        }
        catch (Exception ex)
        {
            _pinInfo.Text = "Không dùng được mã PIN này: " + ex.Message;
            _pinInfo.ForeColor = Color.Firebrick;
        }
        finally { Cursor = Cursors.Default; }
    }

    private TabPage TabCert()
    {
        // Only layout; the two combos stay empty until `Load` adds their items and selects the
        // stored values.
        return Page("Chứng chỉ & gia hạn",
            Ui.MakeLabel("Khóa riêng:", bold: true),
            Dong("Cách lấy khóa:", _keyMode),
            Ui.MakeLabel("Sinh tại máy chủ: an toàn nhất, khóa không rời khỏi máy. Lấy từ SeldaDex:"
                         + " cài được cả đơn cũ do người khác tạo.", gray: true),
            Dong("Độ dài khóa:", _keySize),
            Ui.MakeLabel(""),

            Ui.MakeLabel("Thông tin mặc định khi app tạo CSR:", bold: true),
            Dong("Tổ chức (O):", _csrO),
            Dong("Phòng ban (OU):", _csrOu),
            Dong("Thành phố (L):", _csrL, Ui.MakeLabel("Tỉnh/bang (ST):"), _csrSt),
            Dong("Quốc gia (C):", _csrC, Ui.MakeLabel("Email (tùy chọn):"), _csrEmail),
            Ui.MakeLabel("Tên miền (CN) và các tên miền phụ lấy theo đơn hàng."
                         + " Chứng chỉ DV không thẩm định các mục này, nhưng OV/EV thì CA đối chiếu nên khai đúng giấy đăng ký kinh doanh.", gray: true),
            Ui.MakeLabel(""),

            Ui.MakeLabel("Cấp lại định kỳ:", bold: true),
            _autoReissue,
            Dong("Gửi cấp lại trước khi hết hạn:", _reissueDays, Ui.MakeLabel("ngày")),
            _autoInstall,
            Ui.MakeLabel("Chứng chỉ TLS công cộng nay chỉ còn 199 ngày mỗi lần ban hành, app sẽ tự cấp lại nhiều lần trong kỳ hạn đơn.", gray: true),
            Ui.MakeLabel(""),

            Ui.MakeLabel("Khi kỳ hạn đơn hàng sắp hết:", bold: true),
            Dong("Cách xử lý:", _renewMode),
            Dong("Báo trước:", _renewDays, Ui.MakeLabel("ngày")),
            Dong("Tự gia hạn tối đa mỗi đơn:", _renewMax, Ui.MakeLabel("đ")),
            Dong("Tối đa mỗi tháng:", _renewMonthly, Ui.MakeLabel("đ")),
            Ui.MakeLabel("Đặt 0 nghĩa là không cho phép tự trừ tiền; app chỉ báo để bạn tự bấm gia hạn.", gray: true));
    }

    private TabPage TabLienHe()
    {
        // Defaults for purchase forms. `Load` and `Save` map each box one to one onto a `Contact`
        // field, with last name shown before first name.
        return Page("Thông tin mua hàng",
            Ui.MakeLabel("Người liên hệ mặc định:", bold: true),
            Ui.MakeLabel("Điền sẵn vào biểu mẫu mua chứng chỉ; mỗi đơn vẫn sửa được trước khi gửi.", gray: true),
            Dong("Họ:", _lhLast, Ui.MakeLabel("Tên:"), _lhFirst),
            Dong("Email:", _lhEmail, Ui.MakeLabel("Điện thoại:"), _lhPhone),
            Dong("Địa chỉ:", _lhAddr),
            Dong("Tỉnh/TP:", _lhCity, Ui.MakeLabel("Quận/huyện:"), _lhRegion, Ui.MakeLabel("Mã bưu chính:"), _lhPostal),
            Ui.MakeLabel(""),

            Ui.MakeLabel("Hồ sơ doanh nghiệp (đơn OV/EV):", bold: true),
            Ui.MakeLabel("CA đối chiếu với giấy đăng ký kinh doanh và gọi điện xác minh, nên khai đúng như trên giấy.", gray: true),
            Dong("Tên doanh nghiệp:", _dnName),
            Dong("MST / số ĐKKD:", _dnTax, Ui.MakeLabel("Phòng ban:"), _dnDiv),
            Dong("Điện thoại:", _dnPhone),
            Dong("Địa chỉ:", _dnAddr),
            Dong("Tỉnh/TP:", _dnCity, Ui.MakeLabel("Quận/huyện:"), _dnRegion, Ui.MakeLabel("Mã bưu chính:"), _dnPostal));
    }

    private TabPage TabDcv()
    {
        // The grid is configured here and filled with rows in `Load`.
        _webRoots.BackgroundColor = SystemColors.Window;
        _webRoots.Columns.Add("domain", "Tên miền");
        _webRoots.Columns.Add("path", "Thư mục web");
        _webRoots.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _webRoots.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _webRoots.RowHeadersVisible = false;
        // Height and width come from `Ui.Em` on this form.
        _webRoots.Height = Ui.Em(this, 9);
        _webRoots.Width = Ui.Em(this, 44);
        _webRoots.AllowUserToResizeRows = false;

        // The token is saved to disk before the test; the result is shown as info or warning text.
        var apiCf = Ui.MakeButton("Kiểm tra token Cloudflare", async (_, _) =>
        {
            _cfg.CloudflareToken = _cfToken.Text.Trim();
            _cfg.Save();
            var (ok, message) = await _engine.Cloudflare.TestTokenAsync();
            if (ok) Ui.Info(message); else Ui.Warn(message);
        });

        // The automatic-attempt and interval boxes appear on one row with their unit labels.
        return Page("Xác thực tên miền",
            _dcvEnabled,
            _dcvHttp,
            Ui.MakeLabel("File xác thực được đặt vào .well-known/pki-validation của website (tự dò thư mục từ IIS/Plesk).", gray: true),
            Ui.MakeLabel(""),
            _cfEnabled,
            Ui.MakeLabel("API token Cloudflare (quyền Zone:Read + DNS:Edit):"),
            Line(_cfToken, apiCf),
            Ui.MakeLabel(""),
            Dong("Số lần thử tự động:", _dcvAttempts, Ui.MakeLabel("   Khoảng cách giữa các lần:"), _dcvInterval, Ui.MakeLabel("phút")),
            Ui.MakeLabel("Quá số lần trên mà chưa xác thực được, app chuyển sang \"Cần tự xác thực\" và gửi hướng dẫn.", gray: true),
            Ui.MakeLabel(""),
            Ui.MakeLabel("Thư mục web khai báo thêm (khi không dò được tự động):", bold: true),
            _webRoots);
    }

    private TabPage TabServers()
    {
        // Writes the Plesk fields and saves through `SavePlesk` before the API test, so the test
        // uses what is on screen.
        var testPlesk = Ui.MakeButton("Kiểm tra kết nối Plesk", async (_, _) =>
        {
            SavePlesk();
            var (ok, message) = await _engine.Plesk.TestApiAsync();
            if (ok) Ui.Info(message); else Ui.Warn(message);
        });

        // Tình trạng phát hiện — đã dò được hay chưa (để biết vì sao không áp dụng).
        var iisInfo = Ui.MakeLabel(_engine.Iis.IsAvailable
            ? $"IIS: có, {_engine.Iis.ListSites().Count} site"
            : "IIS: không thấy trên máy này", gray: true);
        // Shows the install directory only when detection succeeded.
        var pleskInfo = Ui.MakeLabel(PleskManager.Detected
            ? "Plesk: có (" + PleskManager.InstallDir + ")"
            : "Plesk: không thấy trên máy này", gray: true);

        // IIS options come first, then the two root-chain options, then exclusions and the Plesk
        // section.
        return Page("IIS & Plesk",
            iisInfo,
            _iisEnabled,
            _iisCreate,
            _iisSni,
            _legacyChain,
            _compatNoAutoUpdate,
            Ui.MakeLabel("Khi bật: chứng chỉ SSL.com sẽ được gửi kèm bản ký chéo do AAA Certificate Services ký (Sectigo: chuỗi về USERTrust)."
                         + " Agent chặn gốc mới (Untrusted/Disallowed) và nhắc KHỞI ĐỘNG LẠI MÁY; ô thứ hai đặt thêm DisableRootAutoUpdate=1."
                         + " Bản ký chéo hết hạn 31/12/2028 — Agent nhắc từ 10/2028 và tự hoàn tác sau ngày đó."
                         + " Tắt ô này rồi Lưu → Agent hoàn tác những gì đã đổi.", gray: true),
            Ui.MakeLabel("Site KHÔNG đụng tới (cách nhau bằng dấu phẩy):"),
            _iisExclude,
            Ui.MakeLabel("Giữ \"Exchange Back End\" trong danh sách này — site cổng 444 phải dùng chứng chỉ tự ký của Exchange.", gray: true),
            Ui.MakeLabel(""),

            pleskInfo,
            _pleskEnabled,
            Ui.MakeLabel("App chạy ngay trên máy Plesk nên dùng thẳng lệnh `plesk bin` — KHÔNG cần khai báo gì bên dưới."
                         + " Chứng chỉ được nạp qua Plesk để Plesk không ghi đè khi đồng bộ cấu hình.", gray: true),
            Ui.MakeLabel(""),
            Ui.MakeLabel("Chỉ khai phần dưới khi CLI không dùng được (thiếu quyền, hoặc Plesk nằm ở máy khác):", gray: true),
            Dong("Địa chỉ API:", _pleskUrl),
            Dong("API key:", _pleskKey),
            Dong("hoặc tài khoản:", _pleskUser, Ui.MakeLabel("mật khẩu:"), _pleskPass),
            Line(testPlesk));
    }

    private TabPage TabExchange()
    {
        // Detection runs once when the tab is built; the label is not updated afterwards.
        var info = ExchangeManager.Detect();
        _exInfo.Text = info.Installed ? $"Phát hiện {info.Edition} (bản {info.Version})" : "Không thấy Exchange trên máy này";

        // These six names are the only items. `Load` checks them by case-insensitive match against
        // `Exchange.Services`, and `Save` stores the checked names.
        foreach (var s in new[] { "IIS", "SMTP", "POP", "IMAP", "UM", "UMCallRouter" }) _exServices.Items.Add(s);

        // Runs synchronously on the UI thread under a wait cursor. The `finally` restores the
        // cursor even if the call throws.
        var names = Ui.MakeButton("Xem tên miền Exchange cần có", (_, _) =>
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var list = _engine.Exchange.GetRequiredNames();
                // An empty list is reported as unreadable rather than as "no names needed".
                Ui.Info(list.Count == 0 ? "Không đọc được danh sách (cần chạy trên chính máy Exchange)."
                                        : "Chứng chỉ nên phủ các tên sau:\n\n" + string.Join("\n", list));
            }
            finally { Cursor = Cursors.Default; }
        });

        var current = Ui.MakeButton("Chứng chỉ Exchange hiện tại", (_, _) =>
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // Each certificate is listed as thumbprint, services, expiry date in dd/MM/yyyy,
                // and its first four domains.
                var certs = _engine.Exchange.ListCertificates();
                Ui.Info(certs.Count == 0 ? "Không đọc được danh sách chứng chỉ."
                                         : string.Join("\n", certs.Select(c => $"{c.Thumbprint} · {c.Services} · hết hạn {c.NotAfter:dd/MM/yyyy} · {string.Join(", ", c.Domains.Take(4))}")));
            }
            finally { Cursor = Cursors.Default; }
        });

        return Page("Exchange",
            _exInfo,
            Ui.MakeLabel("Dịch vụ sẽ bật cho chứng chỉ mới:", bold: true),
            _exServices,
            _exSmtpSafe,
            Ui.MakeLabel("Thay chứng chỉ SMTP là thao tác dễ gãy luồng thư (KB 2989382, TlsCertificateName của Receive Connector)."
                         + " Mặc định app chỉ bật IIS; chỉ chọn SMTP khi bạn thực sự cần.", gray: true),
            _exRestartIis,
            Line(names, current),
            Ui.MakeLabel("App luôn lưu hiện trạng chứng chỉ Exchange trước khi đổi (thư mục backup) để có đường lùi.", gray: true));
    }

    private TabPage TabApps()
    {
        // Detection uses `_cfg` and runs once at tab build.
        var detected = AppInstallers.DetectAll(_cfg);
        // Each entry is marked ✔ or ✖, and the version is added in parentheses only when it is not
        // blank.
        _appsDetected.Text = "Trên máy này: " + string.Join(" · ",
            detected.Select(d => (d.Detected ? "✔ " : "✖ ") + d.Name + (string.IsNullOrWhiteSpace(d.Version) ? "" : " (" + d.Version + ")")));

        // The checkboxes are bound in `Load` and `Save` to the matching `Apps` flags. The export
        // folder and command are stored trimmed.
        return Page("Ứng dụng khác",
            _appsDetected,
            Ui.MakeLabel("Tự cài chứng chỉ cho:", bold: true),
            _appMDaemon,
            _appFileZilla,
            _appRdp,
            _appSql,
            Ui.MakeLabel("MDaemon lấy chứng chỉ từ kho Windows và cần khởi động lại dịch vụ; app sẽ tự làm việc đó.", gray: true),
            Ui.MakeLabel("SQL Server: app cấp quyền đọc khóa riêng rồi ghi vân tay; bạn tự khởi động lại dịch vụ SQL khi thuận tiện.", gray: true),
            Ui.MakeLabel(""),
            _appHook,
            Dong("Thư mục xuất:", _hookDir),
            Dong("Lệnh chạy sau khi xuất:", _hookCmd),
            Ui.MakeLabel("Biến thay thế: {domain} {thumbprint} {pfx} {pfxpass} {dir}. Ví dụ Apache: \"C:\\Apache24\\bin\\httpd.exe -k restart\".", gray: true));
    }

    private TabPage TabTelegram()
    {
        // `SaveTelegram` writes and saves the Telegram fields first, so the test uses the token on
        // screen.
        var testBot = Ui.MakeButton("Kiểm tra bot", async (_, _) =>
        {
            SaveTelegram();
            var (ok, message) = await _engine.Telegram.TestBotAsync();
            if (ok) Ui.Info(message); else Ui.Warn(message);
        });

        // The steps run in order: save, check the token is present, verify the bot, then disable
        // the button and wait up to two minutes for a chat.
        var seekChat = Ui.MakeButton("Kết nối chat", async (btn, _) =>
        {
            SaveTelegram();
            if (string.IsNullOrWhiteSpace(_cfg.TelegramToken)) { Ui.Warn("Hãy dán token bot trước."); return; }
            var (botOk, botMsg) = await _engine.Telegram.TestBotAsync();
            if (!botOk) { Ui.Warn(botMsg); return; }

            // The sender is the button itself; its text and enabled state are changed while
            // waiting and restored in `finally`.
            var button = (Button)btn!;
            var old = button.Text;
            button.Enabled = false;
            button.Text = "Đang chờ tin nhắn…";
            Cursor = Cursors.WaitCursor;
            try
            {
                // The bot's name is taken from the test message by removing its "Bot hợp lệ: "
                // prefix.
                Ui.Info("Mở Telegram, tìm bot " + botMsg.Replace("Bot hợp lệ: ", "") + " và bấm Start (hoặc nhắn một câu).\n"
                      + "Nếu dùng nhóm thì thêm bot vào nhóm rồi nhắn một câu.\n\n"
                      + "App sẽ tự nhận chat ID trong vòng 2 phút — bạn không cần tự đi tra.");
                // A null result means no message arrived within the two minutes. The early return
                // still passes through `finally`.
                var chat = await _engine.Telegram.WaitForChatAsync(TimeSpan.FromMinutes(2));
                if (chat is null)
                { Ui.Warn("Chưa thấy tin nhắn nào gửi tới bot. Nhắn cho bot rồi bấm lại nút này."); return; }

                _tgChat.Items.Clear();
                // The item is stored as "id — title"; `SaveTelegram` cuts at that dash to keep
                // only the ID.
                _tgChat.Items.Add(chat.Id + " — " + chat.Title);
                _tgChat.SelectedIndex = 0;
                SaveTelegram();
                _cfg.Save();
                Ui.Info($"Đã kết nối chat {chat.Title} ({chat.Id}).");
            }
            finally { Cursor = Cursors.Default; button.Text = old; button.Enabled = true; }
        });

        // Saves the Telegram fields, then sends a test notification; the boolean result chooses
        // the info or warning box.
        var testMsg = Ui.MakeButton("Gửi thử", async (_, _) =>
        {
            SaveTelegram();
            var ok = await _engine.Telegram.NotifyAsync("Thử thông báo", "SeldaDex Agent đã kết nối Telegram thành công.", true);
            if (ok) Ui.Info("Đã gửi, kiểm tra Telegram."); else Ui.Warn("Gửi không thành công, kiểm tra token và chat ID.");
        });

        // The chat row holds the chat picker and both chat buttons.
        return Page("Telegram",
            _tgEnabled,
            Ui.MakeLabel("Token bot (tạo bot bằng @BotFather rồi dán token vào đây):"),
            Line(_tgToken, testBot),
            Ui.MakeLabel("Chat nhận thông báo (app tự lấy khi bạn nhắn cho bot):"),
            Line(_tgChat, seekChat, testMsg),
            _tgSuccess,
            Ui.MakeLabel(""),
            _tgCommands,
            Dong("Chat khác được ra lệnh:", _tgAllowed),
            Ui.MakeLabel("Bạn chỉ cần dán token. Ai nhắn cho bot đầu tiên sẽ thành chat chính; người khác nhắn vào sẽ được bot báo chat ID của họ"
                         + " để thêm vào ô trên (hoặc gõ /themchat <id> từ chat chính).", gray: true),
            Ui.MakeLabel("Lệnh: /danhsach /trangthai /kiemtra /caplai /caidat /xacthuc /quet /chay /sodu /maychu /chat — gõ /trogiup để xem đầy đủ.", gray: true));
    }

    private TabPage TabService()
    {
        // Installs from `CyreLor.Service.exe` in the app's base directory. When that file is
        // missing, nothing is run.
        var install = Ui.MakeButton("Cài dịch vụ nền", (_, _) =>
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "CyreLor.Service.exe");
            if (!File.Exists(exe))
            {
                Ui.Warn("Không thấy CyreLor.Service.exe cạnh ứng dụng.");
                return;
            }
            // `sc.exe` requires a space after each "=". The escaped quotes put the exe path inside
            // quotes within binPath, so a path containing spaces stays in one piece.
            Run("sc.exe", $"create CyreLor binPath= \"\\\"{exe}\\\"\" start= auto DisplayName= \"SeldaDex Agent\"");
            Run("sc.exe", "description CyreLor \"Tu dong quan ly, cap lai va cai dat chung chi SSL tu SeldaDex.com\"");
            // Failure policy: restart after 60000 ms on each of the first three failures, and
            // reset the failure count after 86400 seconds (one day).
            Run("sc.exe", "failure CyreLor reset= 86400 actions= restart/60000/restart/60000/restart/60000");
            Run("sc.exe", "start CyreLor");
            // Status is re-read after each action. Each `Run` has already waited for `sc.exe` to
            // exit, up to 60 seconds.
            RefreshSvc();
        });
        var start = Ui.MakeButton("Khởi động", (_, _) => { Run("sc.exe", "start CyreLor"); RefreshSvc(); });
        var stop = Ui.MakeButton("Dừng", (_, _) => { Run("sc.exe", "stop CyreLor"); RefreshSvc(); });
        var remove = Ui.MakeButton("Gỡ dịch vụ", (_, _) =>
        {
            // Asks for confirmation first; then the service is stopped before it is deleted.
            if (!Ui.Confirm("Gỡ dịch vụ nền? Việc tự động cấp lại/cài đặt sẽ dừng.")) return;
            Run("sc.exe", "stop CyreLor");
            Run("sc.exe", "delete CyreLor");
            RefreshSvc();
        });
        // Sets the initial status text while the tab is built.
        RefreshSvc();

        return Page("Dịch vụ nền",
            Ui.MakeLabel("Dịch vụ nền chạy kiểm tra hàng ngày kể cả khi không mở giao diện.", gray: true),
            _svcStatus,
            Dong("Giờ chạy hàng ngày (HH:mm):", _dailyAt, Ui.MakeLabel("   Quét lại mỗi:"), _scanEvery, Ui.MakeLabel("phút")),
            Line(install, start, stop, remove),
            Ui.MakeLabel(""),
            Ui.MakeLabel("Dữ liệu và nhật ký: " + AppPaths.RootDir, gray: true),
            Line(Ui.MakeButton("Mở thư mục dữ liệu", (_, _) => Ui.Open(AppPaths.RootDir)),
                 Ui.MakeButton("Mở thư mục nhật ký", (_, _) => Ui.Open(AppPaths.LogDir))));
    }

    /// <summary>
    /// Turns the service state into display text.
    /// </summary>
    private static string ServiceStatusText()
    {
        try
        {
            using var sc = new ServiceController(AppPaths.ServiceName);
            // Running and Stopped get their own text; any other state shows the enum name, for
            // example `StartPending`.
            return sc.Status switch
            {
                ServiceControllerStatus.Running => "đang chạy",
                ServiceControllerStatus.Stopped => "đã dừng",
                _ => sc.Status.ToString()
            };
        }
        catch { return "chưa cài"; }
    }

    /// <summary>
    /// Runs a command hidden and logs its combined output. Errors become a warning box and are
    /// never thrown, so a sequence of `Run` calls always continues to the next command.
    /// </summary>
    private static void Run(string exe, string args)
    {
        try
        {
            // Output is redirected so it can be logged, and no console window appears.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // Waits at most 60 seconds for the process to exit.
            p.WaitForExit(60000);
            AppLog.Info($"{exe} {args} → {output.Trim()}", "gui");
        }
        catch (Exception ex) { Ui.Warn("Chạy " + exe + " lỗi: " + ex.Message); }
    }

    /// <summary>
    /// Copies config into the controls. Combo items are appended here, so this must run once per
    /// form, after the tab builders.
    /// </summary>
    private void Load()
    {
        _apiKey.Text = _cfg.ApiKey;
        _apiUrl.Text = _c.Api.BaseUrl;
        _dailyAt.Text = _c.Schedule.DailyCheckAt;
        // Clamping keeps an out-of-range stored value from throwing; for example, a stored 2 shows
        // as 5.
        _scanEvery.Value = Math.Clamp(_c.Schedule.ScanIntervalMinutes, 5, 1440);

        // Item order matches the `KeyMode` numeric values, because selection and `Save` both
        // convert by index.
        _keyMode.Items.AddRange(new object[] { "Sinh CSR + khóa ngay trên máy chủ (an toàn nhất)", "Lấy CSR + khóa từ SeldaDex", "Tự chọn: ưu tiên máy chủ, thiếu thì lấy từ SeldaDex" });
        VuaChu(_keyMode);
        _keyMode.SelectedIndex = (int)_c.Cert.KeyMode;
        _keySize.Items.AddRange(new object[] { "2048", "3072", "4096" });
        VuaChu(_keySize, 60);
        // Selects by text. A size not in the list, such as 8192, leaves the index at −1, and the
        // next step falls back to "2048".
        _keySize.SelectedItem = _c.Cert.KeySize.ToString();
        if (_keySize.SelectedIndex < 0) _keySize.SelectedIndex = 0;
        _csrO.Text = _c.Cert.Csr.Organization;
        _csrOu.Text = _c.Cert.Csr.Department;
        _csrL.Text = _c.Cert.Csr.Locality;
        _csrSt.Text = _c.Cert.Csr.State;
        _csrC.Text = _c.Cert.Csr.Country;
        _csrEmail.Text = _c.Cert.Csr.Email;
        _pinOrder.Text = _c.Api.PinOrder;
        // `OrderPins` is shown one per line, the same layout `ThuPinAsync` produces.
        _pinMa.Text = string.Join(Environment.NewLine, _cfg.OrderPins);   // đã tách ở _cfg.OrderPin
        _reissueDays.Value = Math.Clamp(_c.Cert.ReissueDaysBefore, 1, 90);

        // Thông tin mua
        var ct = _c.Contact;
        // Each contact box is filled from the `Contact` field of the same meaning. `Save` writes
        // them back in the same pairs.
        _lhFirst.Text = ct.FirstName; _lhLast.Text = ct.LastName; _lhEmail.Text = ct.Email; _lhPhone.Text = ct.Phone;
        _lhAddr.Text = ct.Address; _lhCity.Text = ct.City; _lhRegion.Text = ct.Region; _lhPostal.Text = ct.PostalCode;
        _dnName.Text = ct.OrgName; _dnTax.Text = ct.OrgTax; _dnDiv.Text = ct.OrgDivision; _dnPhone.Text = ct.OrgPhone;
        _dnAddr.Text = ct.OrgAddress; _dnCity.Text = ct.OrgCity; _dnRegion.Text = ct.OrgRegion; _dnPostal.Text = ct.OrgPostal;
        _autoReissue.Checked = _c.Cert.AutoReissue;
        _autoInstall.Checked = _c.Cert.AutoInstall;

        // The two items map by index onto `RenewMode` values.
        _renewMode.Items.AddRange(new object[] { "Chỉ báo, tôi tự bấm gia hạn", "Tự tạo đơn gia hạn và trừ số dư" });
        VuaChu(_renewMode);
        _renewMode.SelectedIndex = (int)_c.Renew.Mode;
        _renewDays.Value = Math.Clamp(_c.Renew.DaysBefore, 1, 180);
        // The money limits are clamped into the 0 to one billion range of their boxes.
        _renewMax.Value = Math.Clamp(_c.Renew.MaxAmountVnd, 0, 1000000000);
        _renewMonthly.Value = Math.Clamp(_c.Renew.MaxMonthlyVnd, 0, 1000000000);

        _dcvEnabled.Checked = _c.Dcv.Enabled;
        // Checked when the first method in `Dcv.Order` is "http" (any case), or when the list is
        // empty. For example, ["dns","http"] leaves it unchecked.
        _dcvHttp.Checked = _c.Dcv.Order.FirstOrDefault()?.Equals("http", StringComparison.OrdinalIgnoreCase) ?? true;
        _cfEnabled.Checked = _c.Dcv.CloudflareEnabled;
        _cfToken.Text = _cfg.CloudflareToken;
        _dcvAttempts.Value = Math.Clamp(_c.Dcv.MaxAttempts, 1, 50);
        _dcvInterval.Value = Math.Clamp(_c.Dcv.RecheckIntervalMinutes, 5, 240);
        // One grid row is added per extra web root, as domain and path.
        foreach (var kv in _c.Dcv.ExtraWebRoots) _webRoots.Rows.Add(kv.Key, kv.Value);

        _iisEnabled.Checked = _c.Iis.Enabled;
        _iisCreate.Checked = _c.Iis.CreateMissingBinding;
        _iisSni.Checked = _c.Iis.UseSni;
        _legacyChain.Checked = _c.RootCa.PreferLegacyChain;
        _compatNoAutoUpdate.Checked = _c.RootCa.CompatDisableAutoUpdate;
        // Enabled state follows the parent box now, and the handler below keeps it in sync.
        _compatNoAutoUpdate.Enabled = _legacyChain.Checked;
        // Hooked after the stored values are set, so loading does not force the sub-option on.
        _legacyChain.CheckedChanged += (_, _) =>
        {
            _compatNoAutoUpdate.Enabled = _legacyChain.Checked;
            if (_legacyChain.Checked) _compatNoAutoUpdate.Checked = true;   // mặc định bật đủ cả hai
        };
        _iisExclude.Text = string.Join(", ", _c.Iis.ExcludeSites);
        // A null `Enabled` falls back to whether Plesk was detected on this machine.
        _pleskEnabled.Checked = _c.Plesk.Enabled ?? PleskManager.Detected;
        _pleskUrl.Text = _c.Plesk.ApiUrl;
        _pleskKey.Text = _cfg.PleskApiKey;
        _pleskUser.Text = _c.Plesk.UserName;
        _pleskPass.Text = _cfg.PleskPassword;

        // Checks each of the six service names found in the stored list, ignoring case.
        for (int i = 0; i < _exServices.Items.Count; i++)
            _exServices.SetItemChecked(i, _c.Exchange.Services.Contains((string)_exServices.Items[i]!, StringComparer.OrdinalIgnoreCase));
        _exSmtpSafe.Checked = _c.Exchange.SmtpOnlyIfCovered;
        _exRestartIis.Checked = _c.Exchange.RestartIisAfterInstall;

        _appMDaemon.Checked = _c.Apps.MDaemon;
        _appFileZilla.Checked = _c.Apps.FileZilla;
        _appRdp.Checked = _c.Apps.RemoteDesktop;
        _appSql.Checked = _c.Apps.SqlServer;
        _appHook.Checked = _c.Apps.CustomHook;
        _hookDir.Text = _c.Apps.CustomExportDir;
        _hookCmd.Text = _c.Apps.CustomCommand;

        _tgEnabled.Checked = _c.Telegram.Enabled;
        _tgToken.Text = _cfg.TelegramToken;
        // The stored chat ID is added as a plain item with no title; `SaveTelegram` reads either
        // form.
        if (!string.IsNullOrWhiteSpace(_c.Telegram.ChatId))
        {
            _tgChat.Items.Add(_c.Telegram.ChatId);
            _tgChat.SelectedIndex = 0;
        }
        _tgSuccess.Checked = _c.Telegram.NotifySuccess;
        _tgCommands.Checked = _c.Telegram.AllowCommands;
        _tgAllowed.Text = string.Join(", ", _c.Telegram.AllowedChatIds);
    }

    /// <summary>
    /// Writes the Telegram fields to config and saves at once. It is used by all three Telegram
    /// buttons and by `Save`.
    /// </summary>
    private void SaveTelegram()
    {
        _c.Telegram.Enabled = _tgEnabled.Checked;
        _cfg.TelegramToken = _tgToken.Text.Trim();
        // Uses the selected item when there is one, otherwise the typed text.
        var chat = (_tgChat.SelectedItem as string ?? _tgChat.Text).Trim();
        int dash = chat.IndexOf('—');
        // Keeps the text before the dash. For example, "12345 — Group" gives "12345". A dash at
        // position 0, or no dash at all, keeps the whole string.
        _c.Telegram.ChatId = (dash > 0 ? chat[..dash] : chat).Trim();
        _c.Telegram.NotifySuccess = _tgSuccess.Checked;
        _c.Telegram.AllowCommands = _tgCommands.Checked;
        // Splits on comma, semicolon or space, drops empties and duplicates. For example, "1, 2;2
        // 3" gives ["1","2","3"].
        _c.Telegram.AllowedChatIds = _tgAllowed.Text
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToList();
        _cfg.Save();
    }

    /// <summary>Ghi các ô Plesk vào cấu hình.</summary>
    private void SavePlesk()
    {
        _c.Plesk.Enabled = _pleskEnabled.Checked;
        _c.Plesk.ApiUrl = _pleskUrl.Text.Trim();
        _cfg.PleskApiKey = _pleskKey.Text.Trim();
        _c.Plesk.UserName = _pleskUser.Text.Trim();
        // The password is stored exactly as typed, while the other fields are trimmed.
        _cfg.PleskPassword = _pleskPass.Text;
        _cfg.Save();
    }

    /// <summary>
    /// Copies every control back into config, applies or undoes the legacy-chain changes, saves,
    /// and closes with OK.
    /// </summary>
    private void Save()
    {
        _cfg.ApiKey = _apiKey.Text.Trim();
        // A blank URL is replaced with a built-in default address.
        _c.Api.BaseUrl = string.IsNullOrWhiteSpace(_apiUrl.Text) ? "https://seldadex.com/DatMua/apiv2" : _apiUrl.Text.Trim();
        _c.Schedule.DailyCheckAt = _dailyAt.Text.Trim();
        _c.Schedule.ScanIntervalMinutes = (int)_scanEvery.Value;
        // `Math.Max` turns an unselected −1 into 0, the first mode.
        _c.Cert.KeyMode = (KeyMode)Math.Max(0, _keyMode.SelectedIndex);
        // An unparsable or missing selection stores 2048.
        _c.Cert.KeySize = int.TryParse(_keySize.SelectedItem?.ToString(), out var ks) ? ks : 2048;
        _c.Cert.Csr.Organization = _csrO.Text.Trim();
        _c.Cert.Csr.Department = _csrOu.Text.Trim();
        _c.Cert.Csr.Locality = _csrL.Text.Trim();
        _c.Cert.Csr.State = _csrSt.Text.Trim();
        // The country code is stored in upper case, for example "vn" becomes "VN".
        _c.Cert.Csr.Country = _csrC.Text.Trim().ToUpperInvariant();
        _c.Cert.Csr.Email = _csrEmail.Text.Trim();
        // Dán đường dẫn cả cụm → tách ra từng mã; nhiều đơn thì số đơn để trống (app tự dò từng đơn)
        var pins = Config.ConfigStore.TachDanhSachPin(_pinMa.Text);
        _cfg.OrderPin = string.Join(",", pins);
        // With one PIN, the order ID is taken from the order box through `TachMaDon`; otherwise it
        // is stored empty.
        _c.Api.PinOrder = pins.Count == 1 ? Config.ConfigStore.TachMaDon(_pinOrder.Text) : "";
        _c.Cert.ReissueDaysBefore = (int)_reissueDays.Value;
        var c = _c.Contact;
        c.FirstName = _lhFirst.Text.Trim(); c.LastName = _lhLast.Text.Trim(); c.Email = _lhEmail.Text.Trim(); c.Phone = _lhPhone.Text.Trim();
        c.Address = _lhAddr.Text.Trim(); c.City = _lhCity.Text.Trim(); c.Region = _lhRegion.Text.Trim(); c.PostalCode = _lhPostal.Text.Trim();
        c.OrgName = _dnName.Text.Trim(); c.OrgTax = _dnTax.Text.Trim(); c.OrgDivision = _dnDiv.Text.Trim(); c.OrgPhone = _dnPhone.Text.Trim();
        c.OrgAddress = _dnAddr.Text.Trim(); c.OrgCity = _dnCity.Text.Trim(); c.OrgRegion = _dnRegion.Text.Trim(); c.OrgPostal = _dnPostal.Text.Trim();
        _c.Cert.AutoReissue = _autoReissue.Checked;
        _c.Cert.AutoInstall = _autoInstall.Checked;
        _c.Renew.Mode = (RenewMode)Math.Max(0, _renewMode.SelectedIndex);
        _c.Renew.DaysBefore = (int)_renewDays.Value;
        _c.Renew.MaxAmountVnd = (long)_renewMax.Value;
        _c.Renew.MaxMonthlyVnd = (long)_renewMonthly.Value;

        _c.Dcv.Enabled = _dcvEnabled.Checked;
        // Both DCV methods are always stored; the checkbox only chooses which comes first.
        _c.Dcv.Order = _dcvHttp.Checked ? new() { "http", "dns" } : new() { "dns", "http" };
        _c.Dcv.CloudflareEnabled = _cfEnabled.Checked;
        _cfg.CloudflareToken = _cfToken.Text.Trim();
        _c.Dcv.MaxAttempts = (int)_dcvAttempts.Value;
        _c.Dcv.RecheckIntervalMinutes = (int)_dcvInterval.Value;
        // The map is rebuilt from scratch. Rows missing a domain or path, including the grid's
        // blank new row, are skipped, and a repeated domain keeps the last path.
        _c.Dcv.ExtraWebRoots = new();
        foreach (DataGridViewRow row in _webRoots.Rows)
        {
            var domain = row.Cells[0].Value?.ToString()?.Trim();
            var path = row.Cells[1].Value?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(path))
                _c.Dcv.ExtraWebRoots[domain] = path;
        }

        _c.Iis.Enabled = _iisEnabled.Checked;
        _c.Iis.CreateMissingBinding = _iisCreate.Checked;
        _c.Iis.UseSni = _iisSni.Checked;
        // Tắt thì phải HOÀN TÁC chuỗi đã gửi (bản ký chéo + chặn gốc 2022), không chỉ đổi ô đánh dấu.
        if (_c.RootCa.PreferLegacyChain && !_legacyChain.Checked && Certificates.CompatChain.LoadState().Applied)
        {
            var (okHt, msgHt) = Certificates.CompatChain.Rollback();
            // The outcome is shown either way; `Save` goes on even if rollback did not finish.
            if (okHt) Ui.Info(msgHt); else Ui.Warn("Hoàn tác chuỗi tương thích chưa xong: " + msgHt);
        }
        _c.RootCa.PreferLegacyChain = _legacyChain.Checked;
        // The auto-update setting is only changed while the legacy chain is on and the checkbox
        // differs from the stored value. Any advisory text returned is shown.
        if (_legacyChain.Checked && _compatNoAutoUpdate.Checked != _c.RootCa.CompatDisableAutoUpdate)
        {
            var adv = Certificates.CompatChain.SetDisableAutoUpdate(_compatNoAutoUpdate.Checked);
            if (adv.Length > 0) Ui.Info(adv);
        }
        // Stored even when the legacy chain is off, so it is still remembered for the next time it
        // is turned on.
        _c.RootCa.CompatDisableAutoUpdate = _compatNoAutoUpdate.Checked;
        _c.Iis.ExcludeSites = _iisExclude.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // Saves the Plesk fields to disk now; the final save below writes everything again.
        SavePlesk();
        // Stores the names of the checked service items.
        _c.Exchange.Services = _exServices.CheckedItems.Cast<string>().ToList();
        _c.Exchange.SmtpOnlyIfCovered = _exSmtpSafe.Checked;
        _c.Exchange.RestartIisAfterInstall = _exRestartIis.Checked;

        _c.Apps.MDaemon = _appMDaemon.Checked;
        _c.Apps.FileZilla = _appFileZilla.Checked;
        _c.Apps.RemoteDesktop = _appRdp.Checked;
        _c.Apps.SqlServer = _appSql.Checked;
        _c.Apps.CustomHook = _appHook.Checked;
        _c.Apps.CustomExportDir = _hookDir.Text.Trim();
        _c.Apps.CustomCommand = _hookCmd.Text.Trim();

        // `SaveTelegram` also saves; the following `Save` call writes the complete config once
        // more.
        SaveTelegram();
        _cfg.Save();
        AppLog.Info("Đã lưu cấu hình.", "gui");
        // `Close` raises `FormClosing`, but `HoanNguyen` returns immediately because the Save
        // button already set `_daLuu`.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Status text is rebuilt from a fresh query on every call.
    /// </summary>
    private void RefreshSvc() => _svcStatus.Text = "Trạng thái: " + ServiceStatusText();
}
