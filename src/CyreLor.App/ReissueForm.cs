/*
 * A modal dialog for reissuing one order's certificate: it lets the user pick a domain-validation
 * method and whether the key pair and CSR are made locally or left to the remote service. The
 * caller reads the chosen values from the public properties once the dialog closes with OK, then
 * calls TaoCsr to produce the key material. Choosing the email method starts a one-time query for
 * accepted addresses through the engine's API, with a standard list shown first. TaoCsrCho is
 * static, so it can also make a CSR without the dialog, and it can save extra copies to a folder.
 */
using CyreLor.Core;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Engine;

namespace CyreLor.App;

/// <summary>
/// Hộp thoại gửi cấp lại. Chọn phương thức xác thực và cách tạo khóa (tạo CSR + khóa riêng trên máy này, hoặc để SeldaDex tạo).
/// </summary>
public sealed class ReissueForm : Form
{
    private readonly AgentItem _item;
    private readonly ConfigStore _cfg;
    private readonly AgentEngine _engine;

    public ReissueForm(AgentItem item, ConfigStore cfg, AgentEngine? engine = null)
    {
        _item = item;
        _cfg = cfg;
        // The engine parameter is optional, so this field may hold null; TaiEmailAsync checks for
        // that before using it.
        _engine = engine!;

        Text = "Gửi cấp lại — " + item.Domain;
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Size = new Size(Ui.Em(this, 52), Ui.Em(this, 26));
        MinimumSize = new Size(Ui.Em(this, 44), Ui.Em(this, 22));

        // Uses the SAN list when it has entries, otherwise just the primary domain, so validation
        // methods are worked out from every name on the certificate.
        var domains = item.San is { Count: > 0 } ? item.San : new List<string> { item.Domain };
        var wildcard = DcvCalculator.IsWildcard(domains);

        _dcv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Em(this, 26) };
        _dcv.Items.Add("Để app tự chọn");
        foreach (var m in DcvCalculator.MethodsFor(domains))
        {
            _dcvValues.Add(m);
            _dcv.Items.Add(m switch
            {
                "dns" => "CNAME qua DNS (khuyên dùng)",
                "http" => "Tệp trên web — http",
                "https" => "Tệp trên web — https",
                _ => "Thư xác thực tới email quản trị",
            });
        }
        // Index 0 is the automatic choice, so for a wildcard index 1 preselects the first method
        // from MethodsFor. The change handler is attached later, so this first selection does not
        // load emails.
        _dcv.SelectedIndex = wildcard ? 1 : 0;

        _kichthuoc.Width = Ui.Em(this, 9);
        _kichthuoc.Items.AddRange(new object[] { "2048", "3072", "4096" });
        _kichthuoc.SelectedItem = cfg.Current.Cert.KeySize.ToString();
        // If the configured key size is not one of the three listed, nothing is selected and the
        // first entry, 2048, is used.
        if (_kichthuoc.SelectedIndex < 0) _kichthuoc.SelectedIndex = 0;

        _thumuc.Text = Path.Combine(AppPaths.KeyDir, "xuat");
        _thumuc.Enabled = false;
        _luuKhoa.CheckedChanged += (_, _) => { _thumuc.Enabled = _luuKhoa.Checked; };
        _khoaMoi.CheckedChanged += (_, _) => CapNhatMoTa();

        var duyet = Ui.MakeButton("Chọn…", (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Nơi lưu khóa riêng và CSR" };
            // Picking a folder also ticks the save box, which in turn enables the folder text box.
            if (dlg.ShowDialog(this) == DialogResult.OK) { _thumuc.Text = dlg.SelectedPath; _luuKhoa.Checked = true; }
        });

        var bang = Ui.MakeGrid(2);
        // The grid has two columns, so each call adds one row: a label, then the control.
        void Hang(string nhan, Control c) { bang.Controls.Add(Ui.MakeLabel(nhan, false, false)); bang.Controls.Add(c); }

        Hang("Đơn:", Ui.MakeLabel(item.OrderId + " · " + item.ProductName, true));
        // Shows at most four names; with six domains it lists the first four followed by " (+2)".
        Hang("Tên miền:", Ui.MakeLabel(string.Join(", ", domains.Take(4)) + (domains.Count > 4 ? $" (+{domains.Count - 4})" : "")));
        Hang("", _dcv);
        _email.Width = Ui.Em(this, 26);
        var nhanEmail = Ui.MakeLabel("Thư gửi tới:", false, false);
        bang.Controls.Add(nhanEmail);
        bang.Controls.Add(_email);
        Hang("", _motaEmail);
        // Hang just added an empty label and then _motaEmail, so the second-to-last control is
        // that empty label. It must be hidden along with the other email controls.
        Control nhanMotaEmail = bang.Controls[bang.Controls.Count - 2];
        _dcv.SelectedIndexChanged += async (_, _) =>
        {
            var c = PhuongThuc == "email";
            nhanEmail.Visible = c; _email.Visible = c; _motaEmail.Visible = c; nhanMotaEmail.Visible = c;
            // The email controls are shown only for the "email" method, and the address list loads
            // on the first such selection.
            if (c) await TaiEmailAsync();
        };
        nhanEmail.Visible = false; _email.Visible = false; _motaEmail.Visible = false; nhanMotaEmail.Visible = false;
        Hang("", Ui.MakeLabel(wildcard
            ? "Chứng chỉ wildcard: nhà cung cấp chỉ nhận CNAME hoặc email."
            : "CNAME hợp mọi trường hợp; tệp HTTP cần website chạy trên chính máy này.", false, true));
        Hang("", _khoaMoi);
        Hang("", _khoaCu);
        Hang("", _kichthuoc);
        Hang("", _luuKhoa);
        Hang("", Ui.MakeRow(_thumuc, duyet));
        Hang("", _mota);

        var hanh = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // In a right-to-left flow the first button added sits at the far right.
        hanh.Controls.Add(Ui.MakeButton("Gửi cấp lại", (_, _) => { DialogResult = DialogResult.OK; Close(); }, primary: true));
        hanh.Controls.Add(Ui.MakeButton("Hủy", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));

        // Nội dung cuộn trong panel; nút Gửi/Hủy neo dưới đáy nên luôn thấy.
        var noi = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        bang.Dock = DockStyle.Top;
        noi.Controls.Add(bang);
        Controls.Add(noi);
        Controls.Add(hanh);
        CapNhatMoTa();
    }

    /// <summary>Phương thức xác thực do người dùng chọn. <c>null</c> = để app tự chọn.</summary>
    public string? PhuongThuc => _dcv.SelectedIndex > 0 ? _dcvValues[_dcv.SelectedIndex - 1] : null;
    public bool TaoKhoaMoi => _khoaMoi.Checked;
    /// <summary>
    /// Falls back to 2048 if nothing parses.
    /// </summary>
    public int KichThuocKhoa => int.TryParse(_kichthuoc.SelectedItem as string, out var n) ? n : 2048;

    /// <summary>Thư mục lưu thêm khóa riêng + CSR. Rỗng = không lưu thêm.</summary>
    public string ThuMucLuu => _luuKhoa.Checked ? _thumuc.Text.Trim() : "";

    /// <summary>Email đã chọn (khi dùng phương thức thư). Rỗng khi không dùng phương thức này.</summary>
    public string EmailXacThuc => PhuongThuc == "email" ? (_email.Text ?? "").Trim() : "";
    /// <summary>
    /// DropDown style lets the user type an address that is not in the list.
    /// </summary>
    private readonly ComboBox _email = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly Label _motaEmail = Ui.MakeLabel("", false, true);
    private readonly ComboBox _dcv;
    private readonly List<string> _dcvValues = new();
    private readonly RadioButton _khoaMoi = new() { Text = "Tạo CSR + khóa riêng mới ngay trên máy này (khuyên dùng)", AutoSize = true, Checked = true };
    private readonly RadioButton _khoaCu = new() { Text = "Để SeldaDex tạo CSR (khóa do SeldaDex giữ)", AutoSize = true };
    private readonly ComboBox _kichthuoc = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _luuKhoa = new() { Text = "Lưu thêm một bản khóa riêng + CSR ra thư mục:", AutoSize = true };
    private readonly TextBox _thumuc = Ui.MakeText("", false, 26);
    private readonly Label _mota = Ui.MakeLabel("", false, true);
    private bool _daTaiEmail;
    private async Task TaiEmailAsync()
    {
        // The flag is set before the await, so switching to email again while the query is running
        // does not start a second request.
        if (_daTaiEmail || _engine is null) return;
        _daTaiEmail = true;
        // The standard admin mailboxes are filled in right away, so there is something to choose
        // while the provider is queried.
        NapDanhSach(DcvCalculator.EmailXacThuc(_item.Domain), "chuẩn");
        _motaEmail.Text = "Đang hỏi nhà cung cấp danh sách địa chỉ được chấp nhận…";
        try
        {
            var tuNhaCungCap = await _engine.Api.GetDomainEmailsAsync(_item.OrderId);
            // A non-empty provider list replaces the standard one and keeps its own description.
            if (tuNhaCungCap.Count > 0) { NapDanhSach(tuNhaCungCap, "nhà cung cấp chấp nhận"); return; }
            _motaEmail.Text = "Nhà cung cấp chưa trả danh sách; dùng 5 hộp thư quản trị chuẩn bên trên.";
        }
        catch (Exception ex) { _daTaiEmail = false; _motaEmail.Text = "Không hỏi được nhà cung cấp (" + ex.Message + "); dùng danh sách chuẩn bên trên."; }
    }
    private void NapDanhSach(List<string> ds, string nguon)
    {
        var dang = _email.Text;
        _email.Items.Clear();
        foreach (var s in ds) _email.Items.Add(s);
        // Keeps the address the user already had if the new list contains it, ignoring case;
        // otherwise it picks the first entry, or nothing when the list is empty.
        _email.SelectedItem = ds.FirstOrDefault(e => e.Equals(dang, StringComparison.OrdinalIgnoreCase)) ?? ds.FirstOrDefault();
        _motaEmail.Text = $"Chọn 1 trong {ds.Count} địa chỉ ({nguon}). " + "CA chỉ gửi tới hộp thư quản trị của chính tên miền, không còn dùng email trong WHOIS.";
    }
    private void CapNhatMoTa()
    {
        // Key size applies only when the key is generated on this machine.
        _kichthuoc.Enabled = _khoaMoi.Checked;
        _mota.Text = _khoaMoi.Checked
            ? "Khóa riêng sinh và giữ tại máy chủ này (" + AppPaths.KeyDir + "), không gửi lên SeldaDex."
            : "SeldaDex sinh CSR và giữ khóa; tiện khi bạn cài chứng chỉ ở máy khác.";
    }

    /// <summary>Sinh cặp khóa + CSR theo lựa chọn của người dùng. null khi chọn để SeldaDex tự tạo.</summary>
    public CsrResult? TaoCsr()
    {
        // A null result tells the caller that the remote service should create the CSR and hold
        // the key.
        if (!TaoKhoaMoi) return null;
        return TaoCsrCho(_item, KichThuocKhoa, ThuMucLuu, _cfg.Current.Cert.Csr);
    }

    /// <summary>Tạo khóa + CSR cho một đơn và (nếu yêu cầu) lưu thêm ra thư mục.</summary>
    /// <param name="ts">Khuôn CSR (tổ chức, địa chỉ, email); null = khuôn mặc định.</param>
    public static CsrResult TaoCsrCho(AgentItem item, int kichThuoc, string thuMucLuu, CsrSettings? ts = null)
    {
        // Same domain fallback as the constructor: the SAN list if present, otherwise the primary
        // domain.
        var domains = item.San is { Count: > 0 } ? item.San : new List<string> { item.Domain };
        var t = ts ?? new CsrSettings();
        var csr = CsrFactory.Create(item.Domain, domains, kichThuoc,
            t.Organization, t.Department, t.Locality, t.State, t.Country, t.Email);
        if (!string.IsNullOrWhiteSpace(thuMucLuu))
        {
            try
            {
                Directory.CreateDirectory(thuMucLuu);
                // "*." becomes "wildcard." and slashes become dashes, so the name is safe to use
                // as a file name. The timestamp goes down to the minute, so two saves in the same
                // minute overwrite each other.
                var goc = item.Domain.Replace("*.", "wildcard.").Replace('/', '-') + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                File.WriteAllText(Path.Combine(thuMucLuu, goc + ".key"), csr.KeyPem);
                File.WriteAllText(Path.Combine(thuMucLuu, goc + ".csr"), csr.CsrPem);
                AppLog.Info($"[{item.OrderId}] Đã lưu thêm khóa riêng + CSR vào {thuMucLuu}.", "ui");
            }
            catch (Exception ex) { Ui.Warn("Không lưu được ra thư mục: " + ex.Message); }
        }
        return csr;
    }
}
