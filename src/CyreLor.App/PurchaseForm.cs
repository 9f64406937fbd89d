/*
 * Lets the user buy a certificate from inside the app. Products load from the engine once the
 * dialog is shown. Picking a product fills its periods, enables or greys the organization fields
 * and the SAN box, rebuilds the validation-method choices and asks for a price. Edits to the
 * domain or SAN box rebuild the method list, because a wildcard name narrows it, and ask for the
 * price again; only the newest price reply is shown. Buying checks the inputs, asks for
 * confirmation, saves the typed contact and organization as defaults, then hands one
 * PurchaseRequest to the engine and closes with OK and the order id on success.
 */
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Engine;

namespace CyreLor.App;

/// <summary>Mua một chứng chỉ ngay trong app: chọn sản phẩm, điền thông tin, bấm một cái.</summary>
public sealed class PurchaseForm : Form
{
    private readonly AgentEngine _engine;
    private readonly ConfigStore _cfg;
    private readonly ComboBox _product, _period, _dcv, _emailXacThuc;
    /// <summary>
    /// Counts price requests. Each QuotePriceAsync call takes the next number, and only the call
    /// still holding the newest number may write the price label.
    /// </summary>
    private int _lanHoiGia;
    private readonly TextBox _domain, _san;
    private readonly TextBox _org, _orgTax, _orgDiv, _orgPhone, _orgAddr, _orgCity, _orgRegion, _orgPostal;
    private readonly TextBox _first, _last, _email, _phone, _city, _region, _address, _postal, _csrRieng;
    private readonly CheckBox _pay, _activate;
    private readonly Label _price, _note, _orgNote, _motaCsr, _motaEmailXt;
    private readonly Button _buy;
    /// <summary>
    /// Kept in the same order as the product combo's items, so a combo index is also an index into
    /// this list.
    /// </summary>
    private List<ProductOffer> _offers = new();
    /// <summary>
    /// Method codes, index for index with the method combo's items. The combo shows readable
    /// labels, while this list holds the codes that go into the request.
    /// </summary>
    private readonly List<string> _dcvValues = new();

    /// <summary>
    /// Set only after a successful purchase, together with DialogResult OK. It stays null if the
    /// dialog closes any other way.
    /// </summary>
    public string? CreatedOrderId { get; private set; }

    public PurchaseForm(AgentEngine engine, ConfigStore cfg)
    {
        _engine = engine;
        _cfg = cfg;
        Text = "Mua chứng chỉ mới — SeldaDex";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        // Đo theo “em” để hộp thoại rộng/cao hơn khi người dùng tăng cỡ chữ.
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(Ui.Em(this, 60), Ui.Em(this, 40));
        MinimumSize = new Size(Ui.Em(this, 48), Ui.Em(this, 32));

        _product = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _dcv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        _domain = Ui.MakeText("", multiline: false, rows: 28);
        _san = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };

        _org = Ui.MakeText("", multiline: false, rows: 28);
        _orgTax = Ui.MakeText("", multiline: false, rows: 12);
        _orgDiv = Ui.MakeText("", multiline: false, rows: 12);
        _orgPhone = Ui.MakeText("", multiline: false, rows: 12);
        _orgAddr = Ui.MakeText("", multiline: false, rows: 28);
        _orgCity = Ui.MakeText("", multiline: false, rows: 12);
        _orgRegion = Ui.MakeText("", multiline: false, rows: 12);
        _orgPostal = Ui.MakeText("", multiline: false, rows: 8);
        _orgNote = Ui.MakeLabel("", wrap: true);

        _first = Ui.MakeText("", multiline: false, rows: 12);
        _last = Ui.MakeText("", multiline: false, rows: 12);
        _email = Ui.MakeText("", multiline: false, rows: 20);
        _phone = Ui.MakeText("", multiline: false, rows: 12);
        _city = Ui.MakeText("", multiline: false, rows: 12);
        _region = Ui.MakeText("", multiline: false, rows: 12);
        _address = Ui.MakeText("", multiline: false, rows: 24);
        _postal = Ui.MakeText("", multiline: false, rows: 8);

        _pay = new CheckBox { Text = "Trừ vào số dư tài khoản", AutoSize = true, Checked = true };
        _activate = new CheckBox { Text = "Kích hoạt và xác thực ngay sau khi mua", AutoSize = true, Checked = true };
        _price = Ui.MakeLabel("", bold: true);
        _note = Ui.MakeLabel("", wrap: true);

        // DropDown style lets the user type an address that is not in the list, which is why
        // BuyAsync reads Text rather than SelectedItem.
        _emailXacThuc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        _csrRieng = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
        };
        _motaCsr = Ui.MakeLabel(
            "Để trống: app tự sinh CSR và giữ khóa riêng tại máy này. "
            + "Dán CSR của bạn nếu đã có sẵn khóa riêng ở máy chủ khác — khi đó app không giữ khóa nên phải tự cài chứng chỉ.",
            wrap: true);
        _motaEmailXt = Ui.MakeLabel(
            "CA chỉ gửi thư tới 5 hộp thư quản trị chuẩn của chính tên miền (không còn dùng email trong WHOIS).",
            wrap: true);
        _san.Width = Ui.Em(this, 30);
        _san.Height = Ui.Em(this, 4);
        _csrRieng.Width = Ui.Em(this, 30);
        _csrRieng.Height = Ui.Em(this, 6);
        // A monospace font at the form's point size keeps pasted CSR lines aligned; WordWrap is
        // off so the lines are not broken.
        _csrRieng.Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints);

        // Fills the method list once, as a non-wildcard order, before any handler is attached, so
        // the combo has a selection from the start.
        FillDcvChoices(false);
        // Changing the product refills the periods. Selecting the first period also fires the
        // period handler, so two quotes start; the counter in QuotePriceAsync keeps only the later
        // reply.
        _product.SelectedIndexChanged += (_, _) => { FillPeriods(); _ = QuotePriceAsync(); };
        _domain.TextChanged += (_, _) => FillDcvChoices(IsWildcardOrder());
        _period.SelectedIndexChanged += (_, _) => _ = QuotePriceAsync();
        // SAN edits can add or remove wildcard names and change the number of extra names, so both
        // the method list and the price are refreshed.
        _san.TextChanged += (_, _) => { FillDcvChoices(IsWildcardOrder()); _ = QuotePriceAsync(); };

        _buy = Ui.MakeButton("Mua và kích hoạt", async (_, _) => await BuyAsync(), primary: true);

        // Nội dung cuộn được khi cửa sổ thấp; hàng nút luôn nằm dưới.
        var ruot = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var g = Ui.MakeGrid(2);
        // Each call adds two controls in order, a caption label and then the field; an empty
        // caption still takes its place.
        void them(string label, Control c)
        {
            g.Controls.Add(Ui.MakeLabel(label));
            g.Controls.Add(c);
        }

        // Combo dùng cỡ chữ app, kích thước theo em để không co còn vài ký tự.
        _product.Width = Ui.Em(this, 30);
        _period.Width = Ui.Em(this, 16);
        _dcv.Width = Ui.Em(this, 16);
        _emailXacThuc.Width = Ui.Em(this, 26);

        them("", _product);
        them("", _period);
        them("", _domain);
        them("", _san);
        them("", _dcv);
        // Chọn email: hai dòng — nhãn rồi hộp trộn (gõ tay được).
        var oEmail = new Panel { AutoSize = true, Margin = new Padding(0), Visible = false };
        oEmail.Controls.Add(_emailXacThuc);
        them("Thư gửi tới:", oEmail);
        // [^2] is the caption label that them added just before oEmail. It is kept so its
        // visibility can follow the method choice.
        var nhanEmailXt = g.Controls[^2];
        them("", _motaEmailXt);
        // Same trick for the empty caption placed before the email description label.
        var nhanMota = g.Controls[^2];

        void CapNhatEmail()
        {
            // True only when the selected index maps to the code email; no selection or an
            // out-of-range index counts as not email.
            var coEmail = _dcv.SelectedIndex >= 0 && _dcv.SelectedIndex < _dcvValues.Count
                && _dcvValues[_dcv.SelectedIndex] == "email";
            nhanEmailXt.Visible = coEmail;
            oEmail.Visible = coEmail;
            nhanMota.Visible = coEmail;
            _motaEmailXt.Visible = coEmail;
            // The addresses are rebuilt every time the email method is chosen, so they always
            // match the current domain.
            if (coEmail) NapEmailXacThuc();
        }
        _dcv.SelectedIndexChanged += (_, _) => CapNhatEmail();
        // A second domain handler, after the one that rebuilds methods. While the address box is
        // shown, each domain edit refreshes the addresses.
        _domain.TextChanged += (_, _) =>
        {
            if (_emailXacThuc.Visible) NapEmailXacThuc();
        };
        // Sets the starting visibility of the email rows from the initial method selection.
        CapNhatEmail();

        them("", _csrRieng);
        them("", _motaCsr);
        them("", _org);
        them("MST / số ĐKKD:", Ui.MakeRow(_orgTax, Ui.MakeLabel("Phòng ban:"), _orgDiv));
        them("", _orgPhone);
        them("", _orgAddr);
        them("Tỉnh/TP, quận, mã bưu chính:", Ui.MakeRow(_orgCity, _orgRegion, _orgPostal));
        them("", _orgNote);
        them("Người liên hệ:", Ui.MakeRow(_first, _last));
        them("Email / điện thoại:", Ui.MakeRow(_email, _phone));
        them("", _address);
        them("Tỉnh/TP, quận, mã bưu chính:", Ui.MakeRow(_city, _region, _postal));
        them("", _pay);
        them("", _activate);
        them("", _price);
        them("", _note);
        ruot.Controls.Add(g);

        // With RightToLeft flow, the first control added (_buy) sits at the right edge and the
        // close button sits to its left.
        var nutbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        nutbar.Controls.Add(_buy);
        nutbar.Controls.Add(Ui.MakeButton("Đóng", (_, _) => Close(), false));

        // The Fill panel is added before the Bottom bar so the bar keeps its strip and the
        // scrolling panel takes the remaining space.
        Controls.Add(ruot);
        Controls.Add(nutbar);

        // Saved defaults go into the boxes before products load, so the account email below only
        // fills a blank email box.
        DienMacDinh();

        // Loading on Shown lets the window appear first and show the wait cursor while products
        // are fetched.
        Shown += async (_, _) => await LoadProductsAsync();
    }

    /// <summary>Điền sẵn các ô từ thông tin liên hệ đã lưu trong app.</summary>
    private void DienMacDinh()
    {
        var ct = _cfg.Current.Contact;
        _first.Text = ct.FirstName;
        _last.Text = ct.LastName;
        _email.Text = ct.Email;
        _phone.Text = ct.Phone;
        _address.Text = ct.Address;
        _city.Text = ct.City;
        _region.Text = ct.Region;
        _postal.Text = ct.PostalCode;

        _org.Text = ct.OrgName;
        _orgTax.Text = ct.OrgTax;
        _orgDiv.Text = ct.OrgDivision;
        _orgPhone.Text = ct.OrgPhone;
        _orgAddr.Text = ct.OrgAddress;
        _orgCity.Text = ct.OrgCity;
        _orgRegion.Text = ct.OrgRegion;
        _orgPostal.Text = ct.OrgPostal;
    }

    /// <summary>Ghi các ô đang điền vào thông tin liên hệ đã lưu để lần sau mở lên
    /// là sẵn, khỏi gõ lại. Người dùng vẫn sửa được từng ô trước khi mua.</summary>
    private void LuuMacDinh()
    {
        var ct = _cfg.Current.Contact;
        // Trimmed values are stored, so the next DienMacDinh shows them without stray spaces.
        ct.FirstName = _first.Text.Trim();
        ct.LastName = _last.Text.Trim();
        ct.Email = _email.Text.Trim();
        ct.Phone = _phone.Text.Trim();
        ct.Address = _address.Text.Trim();
        ct.City = _city.Text.Trim();
        ct.Region = _region.Text.Trim();
        ct.PostalCode = _postal.Text.Trim();

        ct.OrgName = _org.Text.Trim();
        ct.OrgTax = _orgTax.Text.Trim();
        ct.OrgDivision = _orgDiv.Text.Trim();
        ct.OrgPhone = _orgPhone.Text.Trim();
        ct.OrgAddress = _orgAddr.Text.Trim();
        ct.OrgCity = _orgCity.Text.Trim();
        ct.OrgRegion = _orgRegion.Text.Trim();
        ct.OrgPostal = _orgPostal.Text.Trim();

        try
        {
            // A failed save is only logged. The in-memory contact is already updated and the
            // purchase goes on.
            _cfg.Save();
        }
        catch (Exception ex)
        {
            AppLog.Debug($"Không lưu được thông tin mặc định: {ex.Message}", "gui");
        }
    }

    private async Task LoadProductsAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            _offers = await _engine.GetProductsAsync();
            _product.Items.Clear();
            foreach (var p in _offers) _product.Items.Add(p.Label);
            // Selecting the first product runs the product handler synchronously, which writes the
            // product note. When an account exists, the account line below then replaces that
            // note.
            if (_offers.Count > 0) _product.SelectedIndex = 0;
            else Ui.Warn("Không lấy được danh sách sản phẩm. Kiểm tra API key trong Cấu hình.");

            var account = _engine.Account;
            if (account is not null)
            {
                _note.Text = $"Tài khoản {account.Name} · số dư {account.Balance:N0}đ";
                // The account email is used only when the email box is blank, so a saved or typed
                // email is kept.
                if (string.IsNullOrWhiteSpace(_email.Text)) _email.Text = account.Email;
            }
        }
        catch (Exception ex)
        {
            Ui.Warn("Lỗi lấy sản phẩm: " + ex.Message);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Null when nothing is selected or the index falls outside _offers, for example before
    /// products have loaded.
    /// </summary>
    private ProductOffer? Selected =>
        _product.SelectedIndex >= 0 && _product.SelectedIndex < _offers.Count ? _offers[_product.SelectedIndex] : null;

    private void FillPeriods()
    {
        // Cleared first, so with no product the period list stays empty and QuotePriceAsync
        // returns early.
        _period.Items.Clear();
        var product = Selected;
        if (product is null) return;
        foreach (var p in product.Periods) _period.Items.Add(p.ToString());
        if (_period.Items.Count > 0) _period.SelectedIndex = 0;
        ShowOrgFields(product.NeedsOrganization);
        // The SAN box is enabled only for multi-domain products.
        _san.Enabled = product.IsMultiDomain;
        // The product's own wildcard flag can change the result, so methods are rebuilt after
        // every product change.
        FillDcvChoices(IsWildcardOrder());
        _note.Text = product.IsMultiDomain
            ? $"Gồm sẵn {product.SanIncluded} tên miền, tối đa {product.SanMax}. Cấp trong {product.IssueTime}."
            : $"Cấp trong {product.IssueTime}. Bảo hiểm {product.Warranty}.";
    }

    private void ShowOrgFields(bool need)
    {
        // Khi không cần tổ chức, mờ hẳn hồ sơ nhưng vẫn nhìn thấy.
        foreach (var c in new Control[] { _org, _orgTax, _orgDiv, _orgPhone, _orgAddr, _orgCity, _orgRegion, _orgPostal })
            c.Enabled = need;
        _orgNote.Text = need
            ? "Bắt buộc với OV/EV: khai đúng như trên giấy đăng ký kinh doanh, CA sẽ đối chiếu và gọi điện xác minh."
            : "Sản phẩm DV không cần hồ sơ doanh nghiệp.";
    }

    /// <summary>Đổ các email quản trị chuẩn của tên miền xuống ô chọn; giữ email đang chọn
    /// nếu còn trong danh sách, không thì chọn email đầu tiên.</summary>
    private void NapEmailXacThuc()
    {
        var domain = _domain.Text.Trim();
        // With an empty domain the address list keeps whatever it held before.
        if (domain.Length == 0) return;
        var dang = _emailXacThuc.Text;
        var ds = DcvCalculator.EmailXacThuc(domain);
        _emailXacThuc.Items.Clear();
        foreach (var email in ds) _emailXacThuc.Items.Add(email);
        // A case-insensitive match keeps the user's current pick if it is still in the list.
        // Otherwise the first address is selected, or nothing when the list is empty.
        var chon = ds.FirstOrDefault(e => e.Equals(dang, StringComparison.OrdinalIgnoreCase));
        _emailXacThuc.SelectedItem = chon ?? ds.FirstOrDefault();
    }

    private bool IsWildcardOrder()
    {
        // SanList builds a new list, so adding the main domain leaves the SAN box untouched.
        var all = SanList();
        all.Add(_domain.Text.Trim());
        // A wildcard product forces the wildcard path whatever names were typed.
        if (Selected?.IsWildcard == true) return true;
        return DcvCalculator.IsWildcard(all);
    }

    private void FillDcvChoices(bool wildcard)
    {
        // A wildcard order always restarts at dns; otherwise the current code carries over.
        // Example: http is selected, the domain is edited, the list is rebuilt, and http stays
        // selected because it is still offered.
        var oldValue = wildcard ? "dns"
            : _dcvValues.Count > 0 && _dcv.SelectedIndex >= 0 ? _dcvValues[_dcv.SelectedIndex]
            : "dns";
        _dcvValues.Clear();
        _dcv.Items.Clear();
        // Methods are looked up for a sample wildcard or plain name, not the real names, so only
        // the wildcard flag shapes the list.
        foreach (var value in DcvCalculator.MethodsFor(wildcard ? new[] { "*.x" } : new[] { "x" }))
        {
            _dcvValues.Add(value);
            // Any code other than dns, http or https is shown with the email label.
            _dcv.Items.Add(value switch { "dns" => "CNAME qua DNS (khuyên dùng)", "http" => "Tệp trên web — http", "https" => "Tệp trên web — https", _ => "Thư xác thực tới email quản trị" });
        }

        var index = _dcvValues.IndexOf(oldValue);
        // Falls back to the first entry when the previous code is no longer offered.
        _dcv.SelectedIndex = index >= 0 ? index : 0;
    }

    /// <summary>
    /// Splits on line breaks, commas and spaces, drops blanks, trims, and removes duplicates
    /// case-insensitively. Example: "a.vn, A.vn" followed by b.vn on the next line gives two names.
    /// </summary>
    private List<string> SanList()
        => _san.Text.Split(new[] { '\r', '\n', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private async Task QuotePriceAsync()
    {
        var product = Selected;
        // No quote is requested until a product and a period within its range are selected.
        if (product is null || _period.SelectedIndex < 0 || _period.SelectedIndex >= product.Periods.Count) return;
        var period = product.Periods[_period.SelectedIndex].Period;
        // Counts the main domain plus SAN names beyond those included, with at least one treated
        // as included. Example: 3 SAN names plus the domain are 4 names; with SanIncluded 2, 2
        // extras are charged; with SanIncluded 0, 3 are charged.
        var san = Math.Max(0, SanList().Count + 1 - Math.Max(1, product.SanIncluded));
        var lan = ++_lanHoiGia;
        try
        {
            var (amount, text) = await _engine.Api.GetPriceAsync(product.Id, period, san, 0, 1);
            if (lan != _lanHoiGia) return;   // đã có lần hỏi mới hơn
            // Uses the text from the API when it is present, otherwise the formatted amount.
            _price.Text = string.IsNullOrWhiteSpace(text) ? $"{amount:N0}đ" : text;
        }
        catch (Exception ex) when (lan == _lanHoiGia)
        {
            // The filter means only the newest request writes an error here; errors from older
            // requests are not caught.
            _price.Text = "không lấy được giá (" + ex.Message + ")";
        }
    }

    /// <summary>Hồ sơ tổ chức gom từ các ô OV. Phòng ban trống thì lấy IT; điện thoại,
    /// địa chỉ, tỉnh/TP, quận, mã bưu chính trống thì lấy của người liên hệ.</summary>
    private OrganizationInfo Organization() => new()
    {
        Name = _org.Text.Trim(),
        Division = string.IsNullOrWhiteSpace(_orgDiv.Text) ? "IT" : _orgDiv.Text.Trim(),
        TaxCode = _orgTax.Text.Trim(),
        Phone = string.IsNullOrWhiteSpace(_orgPhone.Text) ? _phone.Text.Trim() : _orgPhone.Text.Trim(),
        AddressLine1 = string.IsNullOrWhiteSpace(_orgAddr.Text) ? _address.Text.Trim() : _orgAddr.Text.Trim(),
        City = string.IsNullOrWhiteSpace(_orgCity.Text) ? _city.Text.Trim() : _orgCity.Text.Trim(),
        Region = string.IsNullOrWhiteSpace(_orgRegion.Text) ? _region.Text.Trim() : _orgRegion.Text.Trim(),
        PostalCode = string.IsNullOrWhiteSpace(_orgPostal.Text) ? _postal.Text.Trim() : _orgPostal.Text.Trim(),
        Country = "VN",
    };

    /// <summary>
    /// The organization name is copied into the contact, and the country is fixed to VN as in the
    /// organization profile.
    /// </summary>
    private ContactInfo Contact() => new()
    {
        FirstName = _first.Text.Trim(),
        LastName = _last.Text.Trim(),
        Email = _email.Text.Trim(),
        Phone = _phone.Text.Trim(),
        Organization = _org.Text.Trim(),
        AddressLine1 = _address.Text.Trim(),
        City = _city.Text.Trim(),
        Region = _region.Text.Trim(),
        PostalCode = _postal.Text.Trim(),
        Country = "VN",
    };

    /// <summary>
    /// Checks run in order: product, domain, contact, organization (only when the product needs
    /// one), then periods. The first failure shows a warning and stops the purchase.
    /// </summary>
    private async Task BuyAsync()
    {
        var product = Selected;
        if (product is null) { Ui.Warn("Chưa chọn sản phẩm."); return; }
        if (string.IsNullOrWhiteSpace(_domain.Text)) { Ui.Warn("Chưa nhập tên miền."); return; }

        var contact = Contact();
        if (!contact.IsValid) { Ui.Warn("Cần đủ họ tên, email và điện thoại người liên hệ."); return; }

        var org = Organization();
        if (product.NeedsOrganization && org.Missing.Count > 0)
        {
            Ui.Warn(
                $"Sản phẩm {product.Validation.ToUpperInvariant()} cần hồ sơ doanh nghiệp để CA thẩm định."
                + $"\n\nCòn thiếu: {string.Join(", ", org.Missing)}.");
            return;
        }

        // Không có thời hạn nào (sản phẩm chưa tải xong hoặc nguồn trả rỗng) thì dừng ngay, không
        // được lặng lẽ mua 1 năm khi người dùng thực ra chưa chọn kỳ hạn.
        if (product.Periods.Count == 0)
        {
            Ui.Warn("Sản phẩm này chưa có thời hạn nào để chọn. Hãy làm mới danh sách sản phẩm hoặc chọn sản phẩm khác.");
            return;
        }
        // The clamp maps a missing selection (-1) to the first period. Example: SelectedIndex -1
        // with 3 periods gives index 0.
        var index = Math.Clamp(_period.SelectedIndex, 0, product.Periods.Count - 1);
        var years = product.Periods[index].Period;

        // The confirmation shows the price label exactly as it reads now.
        if (!Ui.Confirm($"Mua {product.Name} cho {_domain.Text.Trim()} ({years} năm) — {_price.Text}?"
            + (_pay.Checked ? "\n\nTiền sẽ trừ vào số dư tài khoản." : "\n\nĐơn sẽ chờ thanh toán.")))
            return;

        var request = new PurchaseRequest
        {
            Product = product,
            PeriodYears = years,
            Domain = _domain.Text.Trim(),
            San = SanList(),
            DcvMethod = _dcv.SelectedIndex >= 0 && _dcv.SelectedIndex < _dcvValues.Count ? _dcvValues[_dcv.SelectedIndex] : "dns",
            ApproverEmail = _emailXacThuc.Visible ? (_emailXacThuc.Text ?? "").Trim() : "",
            Csr = _csrRieng.Text.Trim(),
            OrganizationName = _org.Text.Trim(),
            Organization = org,
            Admin = contact,
            Tech = contact,
            PayFromBalance = _pay.Checked,
            ActivateNow = _activate.Checked,
        };

        // Disabling the button keeps a second click from sending a second order while this one
        // runs.
        _buy.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            // Defaults are saved before the call, so they are kept even when the purchase fails.
            LuuMacDinh();
            var (ok, orderId, message) = await _engine.PurchaseAsync(request);
            if (ok)
            {
                CreatedOrderId = orderId;
                Ui.Info($"Đã mua xong đơn {orderId}.\n\n{message}");
                // CreatedOrderId is set before DialogResult OK, so the caller can read it once the
                // dialog returns.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                Ui.Warn("Không mua được: " + message);
            }
        }
        catch (Exception ex)
        {
            Ui.Warn("Lỗi: " + ex.Message);
            AppLog.Error("Mua trong app lỗi", ex, "ui");
        }
        finally
        {
            // Runs on every path, including after a successful Close.
            _buy.Enabled = true;
            Cursor = Cursors.Default;
        }
    }
}
