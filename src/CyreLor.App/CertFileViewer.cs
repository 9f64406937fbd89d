/*
 * Shows one issuance's certificate, CA chain, CSR or private key, picked from a drop-down, with
 * copy and save actions. The constructor builds the window, resolves the private key once through
 * ChonKhoa, then picks the starting file type and renders it with Hien. Hien, Luu and LuuBo all
 * read the key from _khoa as ChonKhoa left it, and all map the drop-down index the same way: 0
 * crt, 1 CA bundle, 2 CSR, anything else key. The key is shown only after a confirmation, which is
 * remembered for the rest of the form's life.
 */
using System.Security.Cryptography.X509Certificates;
using CyreLor.Core;
using CyreLor.Core.Api;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;

namespace CyreLor.App;

/// <summary>
/// Xem tệp của MỘT lần cấp — chứng chỉ / chuỗi CA / yêu cầu ký / khóa riêng.
/// </summary>
/// <remarks>
/// Khóa riêng: ngoài khóa SeldaDex lưu còn dò khóa trên máy này theo public key của chứng chỉ hoặc CSR.
/// </remarks>
public sealed class CertFileViewer : Form
{
    private readonly CertVersion _v;
    private readonly string _domain;
    /// <summary>
    /// PEM of the key ChonKhoa matched to this issuance, or empty; _nguonKhoa says where it came
    /// from or why none is usable, and is shown in the status line and in the empty-key message.
    /// </summary>
    private string _khoa = "";
    private string _nguonKhoa = "";
    private readonly TextBox _noidung = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, BackColor = SystemColors.Window };
    private readonly ComboBox _loai = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _mota = Ui.MakeLabel("", muted: true);
    /// <summary>
    /// Set once the user agrees to show the key, so later picks of the key entry skip the prompt.
    /// </summary>
    private bool _choPhepKhoa;

    public CertFileViewer(CertVersion v, string domain, ConfigStore cfg)
    {
        _v = v;
        _domain = domain;
        Text = $"Tệp của lần cấp #{v.Version} — {domain}";
        StartPosition = FormStartPosition.CenterParent;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(Ui.Em(this, 72), Ui.Em(this, 34));
        MinimumSize = new Size(Ui.Em(this, 46), Ui.Em(this, 20));
        _noidung.Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints);
        _loai.Width = Ui.Em(this, 24);
        _loai.Items.AddRange(new object[] { "Chứng chỉ (crt)", "Chuỗi CA (ca-bundle)", "Yêu cầu ký (csr)", "Khóa riêng (key)" });
        _loai.SelectedIndexChanged += (_, _) => Hien();

        var thanhLenh = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        thanhLenh.Controls.Add(Ui.MakeLabel("Tệp:", muted: false));
        thanhLenh.Controls.Add(_loai);
        thanhLenh.Controls.Add(Ui.MakeButton("Chép", (_, _) => Ui.CopyToClipboard(_noidung.Text)));
        thanhLenh.Controls.Add(Ui.MakeButton("Lưu ra tệp…", (_, _) => Luu()));
        thanhLenh.Controls.Add(Ui.MakeButton("Lưu đủ bộ (crt + ca + key)…", (_, _) => LuuBo()));
        _mota.Dock = DockStyle.Bottom;
        _mota.Padding = new Padding(8, 4, 8, 6);

        // Docking runs from the last-added control backwards, so the toolbar takes the top edge,
        // the status label the bottom, and the text box fills what remains.
        Controls.Add(_noidung);
        Controls.Add(_mota);
        Controls.Add(thanhLenh);

        // Must run before the first Hien so _khoa and _nguonKhoa are ready when the key entry is
        // rendered.
        ChonKhoa();
        // Bản đã cấp thì mở chứng chỉ; chưa cấp thì mở yêu cầu ký.
        _loai.SelectedIndex = v.Issued ? 0 : 2;
        Hien();
    }

    /// <summary>Tìm khóa riêng khớp với bản này: khóa SeldaDex lưu, rồi khóa trên máy này theo chứng chỉ, rồi theo CSR.</summary>
    private void ChonKhoa()
    {
        // (1) Khóa SeldaDex lưu — khớp theo public key với crt, không có crt thì khớp theo CSR.
        var crt = !string.IsNullOrWhiteSpace(_v.Crt) ? _v.Crt : "";
        // The stored key is kept only if its public key matches the certificate, or the CSR when
        // there is no certificate; a mismatching stored key falls through to the local searches
        // below.
        if (!string.IsNullOrWhiteSpace(_v.Key))
        {
            var khopVoiCrt = crt.Length > 0 ? CsrFactory.KhopKhoa(crt, _v.Key) : KhopCsr(_v.Csr, _v.Key);
            if (khopVoiCrt)
            {
                _khoa = _v.Key;
                _nguonKhoa = "khóa SeldaDex lưu";
                return;
            }
        }

        // (2) Tệp khóa trên máy này khớp với chứng chỉ.
        if (crt.Length > 0)
        {
            // Returns a path, or null when no local key file matches this certificate.
            var fileKhoa = CsrFactory.FindKeyFileForCertificate(crt);
            if (fileKhoa != null)
            {
                _khoa = File.ReadAllText(fileKhoa);
                _nguonKhoa = "khóa trên máy này (" + Path.GetFileName(fileKhoa) + ")";
                return;
            }
        }

        // (3) Tệp khóa trong thư mục Keys khớp với CSR.
        if (!string.IsNullOrWhiteSpace(_v.Csr) && Directory.Exists(AppPaths.KeyDir))
            foreach (var f in Directory.GetFiles(AppPaths.KeyDir, "*.key.pem"))
            {
                // Each file has its own try, so an unreadable or non-RSA file is skipped instead
                // of ending the scan.
                try
                {
                    var pem = File.ReadAllText(f);
                    if (KhopCsr(_v.Csr, pem))
                    {
                        _khoa = pem;
                        _nguonKhoa = "khóa trên máy này (" + Path.GetFileName(f) + ")";
                        return;
                    }
                }
                catch { }
            }

        // The message separates two cases: no stored key at all, and a stored key that matched
        // neither the certificate, the CSR nor any local file.
        _khoa = "";
        _nguonKhoa = string.IsNullOrWhiteSpace(_v.Key)
            ? "không tìm thấy khóa riêng của bản này"
            : "khóa SeldaDex lưu KHÔNG khớp bản này nên không hiện";
    }

    /// <summary>CSR và khóa RSA có cùng public key không.</summary>
    private static bool KhopCsr(string csrPem, string keyPem)
    {
        if (string.IsNullOrWhiteSpace(csrPem) || string.IsNullOrWhiteSpace(keyPem)) return false;
        try
        {
            byte[] csrKey;
            // Both sides are reduced to SubjectPublicKeyInfo DER bytes, and equal bytes mean the
            // same key pair; any parse failure, or a key that is not RSA, ends in the catch and
            // counts as no match.
            csrKey = CertificateRequest.LoadSigningRequest(DcvCalculator.DerOf(csrPem), System.Security.Cryptography.HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default, null).PublicKey.ExportSubjectPublicKeyInfo();
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(keyPem);
            return rsa.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(csrKey);
        }
        catch { return false; }
    }

    /// <summary>
    /// For example, domain "*.example.com" at version 3 gives "wildcard.example.com-v3.crt" for 0
    /// and "wildcard.example.com-v3-ca-bundle.crt" for 1.
    /// </summary>
    private string TenTep(int loai) => loai switch
    {
        0 => Goc() + ".crt",
        1 => Goc() + "-ca-bundle.crt",
        2 => Goc() + ".csr",
        _ => Goc() + ".key",
    };

    /// <summary>
    /// '/' becomes '-' so the suggested name holds no path separator.
    /// </summary>
    private string Goc() => _domain.Replace("*.", "wildcard.").Replace('/', '-') + "-v" + _v.Version;

    private void Hien()
    {
        var loai = _loai.SelectedIndex;
        // The text box is cleared before the prompt so no earlier content stays visible behind it;
        // declining resets the selection, which re-enters Hien through SelectedIndexChanged with a
        // non-key entry.
        if (loai == 3 && !_choPhepKhoa)
        {
            _noidung.Text = "";
            _mota.Text = "Khóa riêng là bí mật của máy chủ.";
            if (!Ui.Confirm("Hiện khóa riêng của lần cấp này?\n\nKhóa riêng cho phép giải mã lưu lượng của website. Chỉ hiện khi bạn thật sự cần và không có ai nhìn màn hình.", null))
            { _loai.SelectedIndex = _v.Issued ? 0 : 2; return; }
            _choPhepKhoa = true;
        }
        var noiDung = loai switch
        {
            0 => _v.Crt,
            1 => _v.Ca,
            2 => _v.Csr,
            _ => _khoa,
        };
        if (string.IsNullOrWhiteSpace(noiDung))
        {
            _noidung.Text = loai switch
            {
                0 => "Bản này chưa có chứng chỉ (đang chờ nhà cung cấp cấp).",
                1 => "Bản này chưa có chuỗi CA.",
                2 => "Không có CSR lưu cho bản này.",
                _ => "Không có khóa riêng dùng được cho bản này — " + _nguonKhoa + ".",
            };
            _mota.Text = "";
            return;
        }
        // Line endings are normalized to the platform newline so a multiline TextBox breaks lines
        // correctly whether the source used LF or CRLF.
        _noidung.Text = noiDung.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        // Counts '\n' pieces; for example "A\nB" becomes "A\r\nB" and splits into 2, so the status
        // reads 2 lines.
        var so = _noidung.Text.Split('\n').Length;
        _mota.Text = $"{TenTep(loai)} · {noiDung.Length:N0} ký tự · {so} dòng"
                   + (loai == 3 ? "  ·  " + _nguonKhoa + "  ⚠ Đây là khóa riêng — không gửi cho ai." : "");
    }

    private void Luu()
    {
        var loai = _loai.SelectedIndex;
        var noiDung = loai switch { 0 => _v.Crt, 1 => _v.Ca, 2 => _v.Csr, _ => _khoa };
        if (string.IsNullOrWhiteSpace(noiDung)) { Ui.Warn("Không có nội dung để lưu.", null); return; }
        // Index 3 is only reachable after the viewing confirmation, yet writing the key to disk
        // asks again.
        if (loai == 3 && !Ui.Confirm("Lưu khóa riêng ra tệp?\n\nAi đọc được tệp này là đọc được lưu lượng của website.", null))
            return;
        using var dlg = new SaveFileDialog
        {
            FileName = TenTep(loai),
            Filter = "Tệp PEM (*.crt;*.csr;*.key;*.pem)|*.crt;*.csr;*.key;*.pem|Tất cả (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Files are written with LF line endings whatever the stored text used.
            File.WriteAllText(dlg.FileName, noiDung.Replace("\r\n", "\n"));
            AppLog.Info($"Đã lưu {Path.GetFileName(dlg.FileName)} của lần cấp #{_v.Version} ({_domain}).", "ui");
            Ui.Info("Đã lưu: " + dlg.FileName, null);
        }
        catch (Exception e) { Ui.Warn("Không lưu được: " + e.Message, null); }
    }

    private void LuuBo()
    {
        // The bundle needs a certificate; the other parts are optional.
        if (string.IsNullOrWhiteSpace(_v.Crt)) { Ui.Warn("Bản này chưa có chứng chỉ.", null); return; }
        if (!Ui.Confirm("Lưu cả chứng chỉ, chuỗi CA và khóa riêng vào một thư mục?\n\nThư mục sẽ chứa khóa riêng — hãy chọn nơi an toàn.", null)) return;
        using var dlg = new FolderBrowserDialog { Description = "Chọn thư mục lưu bộ chứng chỉ" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var n = 0;
            // Skips empty parts and counts only the files it writes, so when no key was found the
            // bundle has at most three files and n reports that.
            void Ghi(string ten, string? noiDung)
            {
                if (string.IsNullOrWhiteSpace(noiDung)) return;
                File.WriteAllText(Path.Combine(dlg.SelectedPath, ten), noiDung.Replace("\r\n", "\n"));
                n++;
            }
            Ghi(TenTep(0), _v.Crt);
            Ghi(TenTep(1), _v.Ca);
            Ghi(TenTep(2), _v.Csr);
            Ghi(TenTep(3), _khoa);
            AppLog.Info($"Đã lưu {n} tệp của lần cấp #{_v.Version} ({_domain}) vào {dlg.SelectedPath}.", "ui");
            Ui.Info($"Đã lưu {n} tệp vào:\n{dlg.SelectedPath}", null);
        }
        catch (Exception e) { Ui.Warn("Không lưu được: " + e.Message, null); }
    }
}
