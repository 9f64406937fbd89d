/*
 * A Windows Forms window that lists certificate-authority certificates from the local stores. It
 * lets the user filter the list, disable or re-enable an entry by thumbprint, import a certificate
 * from a file, download a fixed set of roots, and roll back a previously applied compatibility
 * chain. LamMoi reloads the full list into _all and then calls Bind, which filters that cached
 * list and rebinds the grid to new Row objects. Each action that changes a store finishes by
 * calling LamMoi so the grid shows the new state. ShowChain is static so other forms can call it
 * without opening this window.
 */
using CyreLor.Core;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;

namespace CyreLor.App;

/// <summary>
/// Quản lý chứng chỉ gốc (CA) và chuỗi tin cậy. Mục tiêu chính: cho người dùng tự
/// thêm / gỡ root CA để khắc phục lỗi Sectigo "tin cậy rộng rãi" trên Windows Server
/// (Windows vẫn cố gửi chuỗi mới dù chuỗi cũ mới tương thích).
/// </summary>
public sealed class RootCaForm : Form
{
    private readonly ConfigStore _cfg;
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = Ui.MakeText("", false, 20);
    private readonly CheckBox _onlyProblem = new() { Text = "Chỉ root gây lỗi chuỗi cũ", AutoSize = true };
    /// <summary>
    /// Full unfiltered result of the last successful load. Bind only reads it, so typing and
    /// ticking never touch the certificate stores. If a load throws, the previous contents stay.
    /// </summary>
    private List<CaEntry> _all = [];

    public RootCaForm(ConfigStore cfg)
    {
        _cfg = cfg;
        Text = "Chứng chỉ gốc & chuỗi tin cậy — SeldaDex Agent";
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Ui.BieuTuong();
        Font = Ui.BaseFont(cfg.Current.Ui.BaseFontSize);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(Ui.Em(this, 74), Ui.Em(this, 38));
        MinimumSize = new Size(Ui.Em(this, 52), Ui.Em(this, 26));

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        bar.Controls.Add(Ui.MakeLabel("Tìm:", false, false));
        // Every keystroke reruns Bind over the cached list.
        _search.TextChanged += (_, _) => Bind();
        bar.Controls.Add(_search);
        _onlyProblem.Margin = new Padding(12, 6, 3, 3);
        _onlyProblem.CheckedChanged += (_, _) => Bind();
        bar.Controls.Add(_onlyProblem);
        bar.Controls.Add(Ui.MakeButton("Tải & cài root phổ biến", async (_, _) => await DownloadKnownAsync()));
        bar.Controls.Add(Ui.MakeButton("Cài từ tệp…", (_, _) => ImportFile()));
        bar.Controls.Add(Ui.MakeButton("Tắt root (Disallowed)", (_, _) => Toggle(true)));
        bar.Controls.Add(Ui.MakeButton("Bật lại root", (_, _) => Toggle(false)));
        bar.Controls.Add(Ui.MakeButton("Hoàn tác chuỗi tương thích", (_, _) =>
        {
            // Rollback is offered only when the saved state says the chain was applied; otherwise
            // the user is told so and nothing changes.
            if (!CompatChain.LoadState().Applied)
            {
                Ui.Info("Chưa áp chuỗi tương thích SSL.com/AAA trên máy này.");
                return;
            }
            if (MessageBox.Show(this,
                "Gỡ bản ký chéo AAA, bỏ chặn gốc SSL.com 2022 và bật lại tự cập nhật gốc của Windows?\n" +
                "Sau đó cần khởi động lại máy chủ. Nhớ TẮT ô \"Chuỗi tương thích\" trong Cấu hình, " +
                "nếu không lần cài sau Agent sẽ áp lại.", "Hoàn tác chuỗi tương thích",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            var (ok, msg) = CompatChain.Rollback();
            if (ok) Ui.Info(msg); else Ui.Warn(msg);
            // Reloads whether or not the rollback succeeded, so the grid matches whatever the
            // stores now hold.
            LamMoi();
        }));
        bar.Controls.Add(Ui.MakeButton("Làm mới", (_, _) => LamMoi()));

        _grid.Dock = DockStyle.Fill;
        // Automatic columns are off, so only the five columns added by Col appear; each binds to a
        // Row property through nameof, which keeps the names in step with Row.
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.None;
        _grid.RowTemplate.Height = Ui.Em(this, 1.9f);
        // The last argument is a relative fill weight: 30 of a total of 86, so the name column
        // gets about 35% of the width.
        Col("Tên", nameof(Row.ShortName), 30);
        Col("Kho", nameof(Row.StoreName), 12);
        Col("Hết hạn", nameof(Row.NotAfterText), 10);
        Col("Tình trạng", nameof(Row.StatusText), 14);
        Col("Vân tay", nameof(Row.Thumbprint), 20);

        var note = Ui.MakeLabel(
            "Lỗi “chứng chỉ không được tin tưởng rộng rãi” của Sectigo: tắt root mới R46/E46 ở đây, Windows sẽ gửi chuỗi ký chéo về USERTrust cũ. " +
            "Chứng chỉ SSL.com (gốc Root CA 2022): App thêm bản ký chéo do AAA ký, chặn gốc 2022 và tắt tự cập nhật gốc. " +
            "App tự làm cả hai nếu bật “Chuỗi tương thích thiết bị cũ” trong Cấu hình > IIS & Plesk." + ChuoiTuongThichTrangThai(), false, true);
        note.Dock = DockStyle.Bottom;
        note.MaximumSize = new Size(Ui.Em(this, 70), 0);
        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(bar);

        // The store listing runs on Shown rather than in the constructor, so the window is already
        // visible while the wait cursor is up.
        Shown += (_, _) => LamMoi();
    }

    /// <summary>
    /// Returns an empty string when the chain is not applied, leaving the note with only its fixed
    /// text. Otherwise the pending-reboot flag picks between the two endings, and the last-check
    /// text is appended only when it is non-empty.
    /// </summary>
    private static string ChuoiTuongThichTrangThai()
    {
        var st = CompatChain.LoadState();
        if (!st.Applied) return "";
        return $"\nĐang áp chuỗi tương thích AAA từ {st.AppliedAt:dd/MM/yyyy HH:mm}"
            + (st.PendingReboot ? " — CHƯA khởi động lại máy." : ".")
            + (st.LastExternalCheck.Length > 0 ? " Kiểm gần nhất: " + st.LastExternalCheck : "");
    }

    /// <summary>
    /// The em argument is used only as a FillWeight ratio, not as a size in em units.
    /// </summary>
    private void Col(string header, string prop, int em) => _grid.Columns.Add(
        new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = prop, FillWeight = em, SortMode = DataGridViewColumnSortMode.Automatic });

    private void LamMoi()
    {
        Cursor = Cursors.WaitCursor;
        // On failure a warning is shown and Bind still runs over the previous list.
        try { _all = RootCaManager.List(true); }
        catch (Exception ex) { Ui.Warn("Không đọc được kho chứng chỉ: " + ex.Message); }
        finally { Cursor = Cursors.Default; }
        Bind();
    }

    /// <summary>
    /// An entry counts if its short name contains any pair's NewCn, ignoring case. This substring
    /// test can also match intermediates, not only roots.
    /// </summary>
    private static bool IsLegacyPairRoot(CaEntry e) =>
        RootCaManager.LegacyPairs.Any(p => e.ShortName.Contains(p.NewCn, StringComparison.OrdinalIgnoreCase));

    private void Bind()
    {
        // A blank or whitespace-only query lets every entry through; otherwise it matches either
        // the name or the thumbprint as a case-insensitive substring.
        var q = _search.Text.Trim();
        var rows = _all
            .Where(e => q.Length == 0
                || e.ShortName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Thumbprint.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(e => !_onlyProblem.Checked || IsLegacyPairRoot(e))
            .OrderBy(e => e.ShortName)
            .Select(e => new Row
            {
                ShortName = e.ShortName,
                StoreName = e.StoreName,
                NotAfterText = e.NotAfter.ToString("dd/MM/yyyy"),
                StatusText = e.Disallowed ? "Đã tắt (Disallowed)" : (e.IsRoot ? "Root tin cậy" : "Trung gian"),
                Thumbprint = e.Thumbprint,
            })
            .ToList();
        // Assigns a fresh list on every call instead of updating rows in place.
        _grid.DataSource = rows;
    }

    private string? SelectedThumbprint()
    {
        // With no current row, or a row that is not a Row, the user is warned and null is
        // returned; callers then stop silently.
        if (_grid.CurrentRow?.DataBoundItem is Row r) return r.Thumbprint;
        Ui.Warn("Hãy chọn một dòng trước.");
        return null;
    }

    private void Toggle(bool disallow)
    {
        var thumb = SelectedThumbprint();
        if (thumb == null) return;
        // Only disabling asks for confirmation; re-enabling runs immediately.
        if (disallow && !Ui.Confirm("Tắt chứng chỉ gốc này? Windows sẽ ngừng tin tưởng nó và chuyển sang chuỗi ký chéo cũ.\n\nChỉ nên làm với root mới của Sectigo (R46/E46)."))
            return;
        var (ok, msg) = disallow ? RootCaManager.Disallow(thumb) : RootCaManager.Allow(thumb);
        // The grid is reloaded only on success; a failure leaves it unchanged.
        if (ok) { Ui.Info(msg); LamMoi(); } else Ui.Warn(msg);
    }

    private void ImportFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Chọn tệp chứng chỉ CA",
            Filter = "Chứng chỉ (*.crt;*.cer;*.pem;*.p7b)|*.crt;*.cer;*.pem;*.p7b|Tất cả (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A yes answer targets the trusted root store; any other answer imports into the
        // intermediate store.
        var trusted = Ui.Confirm("Cài vào kho Root tin cậy?\n\nChọn Không để cài vào kho Trung gian (thường dùng cho chuỗi CA của đơn hàng).");
        var (ok, msg) = RootCaManager.ImportFromFile(dlg.FileName, trusted);
        if (ok) { Ui.Info(msg); LamMoi(); } else Ui.Warn(msg);
    }

    private async Task DownloadKnownAsync()
    {
        if (!Ui.Confirm($"Tải và cài {RootCaManager.KnownDownloads.Length} chứng chỉ gốc phổ biến từ nhà cung cấp?")) return;
        Cursor = Cursors.WaitCursor;
        int done = 0;
        List<string> fail = [];
        try
        {
            // Downloads run one after another. A failed item is recorded as "name: message" and
            // does not stop the rest.
            foreach (var (name, url) in RootCaManager.KnownDownloads)
            {
                var (ok, msg) = await RootCaManager.DownloadAndImportAsync(url, trustedRoot: true);
                if (ok) done++; else fail.Add($"{name}: {msg}");
            }
        }
        finally { Cursor = Cursors.Default; }
        AppLog.Info($"Cài root phổ biến: {done} thành công, {fail.Count} lỗi.", "rootca");
        Ui.Info($"Đã cài/cập nhật {done} chứng chỉ gốc." +
                (fail.Count > 0 ? "\n\nKhông tải được:\n" + string.Join("\n", fail) : ""));
        LamMoi();
    }

    /// <summary>Chẩn đoán chuỗi một chứng chỉ và xử lý root mất (tái dùng từ các form khác).</summary>
    public static void ShowChain(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, IWin32Window? owner = null)
    {
        var rep = RootCaManager.AnalyzeChain(cert);
        // Chain steps are numbered from 1, each showing the subject's CN and its status.
        var text = rep.Summary + "\n\n" + string.Join("\n", rep.Steps.Select((s, i) => $"{i + 1}. {RootCaManager.Cn(s.Subject)} — {s.Status}"));
        // The message from CheckLegacyChain is shown in both branches. Only a legacy result offers
        // the Yes/No choice that calls PreferLegacyChain.
        var (isLegacy, _, _, msg) = RootCaManager.CheckLegacyChain(cert);
        if (isLegacy)
        {
            if (MessageBox.Show(text + "\n\n" + msg + "\n\nÉp dùng chuỗi ký chéo cũ ngay bây giờ?",
                Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The success flag is discarded; the returned message is shown as information
                // either way.
                var (_, m) = RootCaManager.PreferLegacyChain(cert, trustSsldotcomFallback: true);
                Ui.Info(m);
            }
        }
        else Ui.Info(text + "\n\n" + msg);
    }

    /// <summary>
    /// A flat, display-only projection of CaEntry. Its values are set once in Bind, and its
    /// property names are bound by the Col calls through nameof.
    /// </summary>
    private sealed class Row
    {
        public string ShortName { get; init; } = "";
        public string StoreName { get; init; } = "";
        public string NotAfterText { get; init; } = "";
        public string StatusText { get; init; } = "";
        public string Thumbprint { get; init; } = "";
    }
}
