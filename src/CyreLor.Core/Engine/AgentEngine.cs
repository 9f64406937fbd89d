using System.Security.Cryptography.X509Certificates;
using CyreLor.Core.Api;
using CyreLor.Core.Apps;
using CyreLor.Core.Certificates;
using CyreLor.Core.Config;
using CyreLor.Core.Dcv;
using CyreLor.Core.Notify;
using CyreLor.Core.Servers;
using CyreLor.Core.State;

namespace CyreLor.Core.Engine;

/// <summary>
/// Bộ điều phối: lấy đơn → ghép vào IIS/Plesk trên máy này → cài chứng chỉ → xác thực → cấp lại.
/// UI và Service cùng dùng lớp này nên logic sửa một chỗ là cả hai cùng hưởng.
/// </summary>
public sealed class AgentEngine : IDisposable
{
    private readonly ConfigStore _cfg;
    private readonly StateStore _state;
    private readonly SeldaDexApi _api;
    private readonly IisManager _iis;
    private readonly PleskManager _plesk;
    private readonly HttpFileDcv _httpDcv;
    private readonly CloudflareDns _cloudflare;
    private readonly ExchangeManager _exchange = new();
    private readonly TelegramNotifier _telegram;
    private readonly List<IAppCertInstaller> _apps;

    // Chỉ một thao tác một lúc — tránh hai lượt ghi vào cấu hình cùng lúc
    private readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>
    /// Guards every read and replacement of _items. Items hands out a copy, so callers never see
    /// the list change while they enumerate it.
    /// </summary>
    private readonly object _khoaItems = new();
    private List<AgentItem> _items = new();
    private readonly KhoDuLieu _kho;
    /// <summary>
    /// Volatile because parallel loader tasks read it. While it is true, RefreshItemAsync skips its
    /// per-order ItemsChanged, and the batch caller raises one event at the end.
    /// </summary>
    private volatile bool _imLang;
    private AccountInfo? _account;

    /// <summary>Số đơn lấy mỗi trang từ máy chủ.</summary>
    public const int SoDonMoiTrang = 100;

    /// <summary>Đơn đã có chi tiết trong dữ liệu đã nhớ nhưng có thay đổi — cần tải lại chi tiết.</summary>
    public IReadOnlyList<string> DonVuaDoi { get; private set; } = new List<string>();

    /// <summary>Đơn chưa có chi tiết, sẽ tải dần khi người dùng dừng thao tác.</summary>
    public IReadOnlyList<string> DonChuaCoChiTiet { get; private set; } = new List<string>();

    /// <summary>Tổng số trang đơn máy chủ báo.</summary>
    public int TongSoTrang { get; private set; } = 1;

    /// <summary>Báo danh sách đơn vừa thay đổi để giao diện vẽ lại.</summary>
    public event Action? ItemsChanged;
    public event Action<string>? Progress;

    public AgentEngine(ConfigStore cfg, StateStore state,
        IEnumerable<IAppCertInstaller>? apps = null)
    {
        _cfg = cfg;
        _state = state;
        _api = new SeldaDexApi(cfg);
        _iis = new IisManager(cfg.Current.Iis);
        _plesk = new PleskManager(cfg);
        _httpDcv = new HttpFileDcv(cfg, new IWebHostManager[] { _iis, _plesk });
        _cloudflare = new CloudflareDns(cfg);
        _telegram = new TelegramNotifier(cfg);
        _apps = (apps ?? AppInstallers.CreateDefault(cfg)).ToList();
        _kho = new KhoDuLieu();
        // Runs inside the constructor, before any handler can subscribe, so its ItemsChanged
        // reaches nobody. Callers read Items and DaNapTuCache after construction.
        NapTuCache();
    }

    /// <summary>
    /// Bung ngay `items` từ kho dữ liệu đã lưu — để giao diện có danh sách
    /// ngay khi mở, không phải chờ tải lại từng đơn.
    /// </summary>
    private void NapTuCache()
    {
        try
        {
            var donDaNho = _kho.LayTatCa();
            if (donDaNho.Count == 0) return;

            var items = new List<AgentItem>();
            foreach (var don in donDaNho)
            {
                var st = _state.Current.Get(don.Tom.OrderId);
                var item = TaoItem(don.Tom, st);
                // doLocal false avoids IIS and Plesk reads at startup. OnThisServer and Install
                // keep their defaults until the next refresh.
                if (don.ChiTiet != null) FillFromDetail(item, don.ChiTiet, false);
                items.Add(item);
            }
            if (items.Count == 0) return;
            _items = items;
            DaNapTuCache = true;
            AppLog.Info($"Đã nạp {items.Count} đơn từ kho dữ liệu (quét lần cuối {_kho.QuetLuc:dd/MM/yyyy HH:mm}).", "cache");
            ItemsChanged?.Invoke();
        }
        catch (Exception ex) { AppLog.Debug("Nạp cache lỗi: " + ex.Message, "cache"); }
    }

    /// <summary>Danh sách đang hiển thị có phải từ kho dữ liệu đã lưu (chưa lọc lại theo máy chủ đang chạy)?</summary>
    public bool DaNapTuCache { get; private set; }

    /// <summary>Tên khách đã nhớ để giao diện vẽ danh sách ngay, chưa phải đợi lấy đủ danh sách đơn.</summary>
    public Dictionary<int, string> TenKhachDaNho => _kho.LayTenKhach();

    /// <summary>Lưu đủ bảng tên khách sau khi lấy xong danh sách đơn từ máy chủ.</summary>
    public void GhiTenKhach(Dictionary<int, string> ten) => _kho.GhiTenKhach(ten);

    /// <summary>Thời điểm lần quét gần nhất còn đọc được từ bộ nhớ đệm.</summary>
    public DateTime? QuetLanCuoi => _kho.QuetLuc;

    /// <summary>Kho dữ liệu — để giao diện đọc hồ sơ đã lưu của từng đơn, khi chưa tải chi tiết lên.</summary>
    public KhoDuLieu Kho => _kho;

    /// <summary>
    /// Tải chi tiết cho các đơn vừa đổi và tối đa <paramref name="toiDaChuaCo"/> đơn trong danh sách
    /// "chưa có chi tiết" hiện tại.
    /// </summary>
    public async Task<int> CapNhatDonDoiAsync(int toiDaChuaCo = 120, CancellationToken ct = default)
    {
        var ds = new List<string>(DonVuaDoi);
        // Changed orders are always loaded in full; only the not-yet-detailed list is capped.
        // Example: 5 changed, 300 pending, cap 120 → 125 loads, with 180 left for later.
        ds.AddRange(DonChuaCoChiTiet.Take(Math.Max(0, toiDaChuaCo)));
        if (ds.Count == 0) return 0;
        Say($"Đang tải dữ liệu mới của {ds.Count} đơn…");
        // Tắt báo thay đổi theo từng đơn trong lúc tải song song; báo một lần khi xong.
        _imLang = true;
        int n;
        try
        {
            n = await TaiChiTietSongSongAsync(ds, ct);
        }
        finally
        {
            _imLang = false;
        }
        // Both lists are trimmed whether or not each load succeeded, so an order whose load failed
        // leaves them anyway.
        DonVuaDoi = new List<string>();
        DonChuaCoChiTiet = DonChuaCoChiTiet.Skip(Math.Max(0, toiDaChuaCo)).ToList();
        if (n > 0) Say($"Đã cập nhật {n} đơn.");
        ItemsChanged?.Invoke();
        return n;
    }

    /// <summary>
    /// Tải thêm các trang đơn còn lại (SoDonMoiTrang đơn/trang) và thêm vào danh sách những đơn
    /// chưa có. Không gọi nếu đã tải hết (ConDonChuaTai == false).
    /// </summary>
    /// <returns>Số đơn mới thêm vào danh sách.</returns>
    public async Task<int> TaiThemTrangAsync(int soTrang = 1, CancellationToken ct = default)
    {
        // Checked before waiting on _busy, so a call with nothing left to load returns at once.
        if (!ConDonChuaTai) return 0;
        await _busy.WaitAsync(ct);
        try
        {
            var sites = ListLocalHosts();
            int daThem = 0;
            // Loads at least one page even when soTrang ≤ 0, and stops early once the last page is
            // reached.
            for (int n = 0; n < Math.Max(1, soTrang) && TrangDaTai < TongSoTrang; n++)
            {
                ct.ThrowIfCancellationRequested();
                var page = await _api.GetOrdersPageAsync(TrangDaTai + 1, SoDonMoiTrang, ct: ct);
                // The counters take the server's values, so a shrinking total also ends the loop.
                TrangDaTai = page.Trang;
                TongSoTrang = page.SoTrang;
                TongDonMayChu = page.Tong;
                var ds = page.DanhSach.Where(o => o.Status is not ("cancelled" or "rejected" or "refunded")).ToList();
                ds = LocDonQuanLy(ds);
                lock (_khoaItems)
                {
                    var daCo = new HashSet<string>(_items.Select(x => x.OrderId), StringComparer.OrdinalIgnoreCase);
                    foreach (var o in ds)
                    {
                        // The summary is stored even for orders already listed, which keeps the
                        // cache current. The existing row itself is not updated.
                        _kho.GhiTom(o);
                        if (daCo.Contains(o.OrderId)) continue;
                        var st = _state.Current.Get(o.OrderId);
                        st.Domain = o.Domain;
                        st.Customer = o.Customer;
                        var it = TaoItem(o, st);
                        it.OnThisServer = ServesAny(sites, new List<string> { o.Domain });
                        var donDaNho = _kho.Lay(o.OrderId);
                        if (donDaNho?.ChiTiet != null) FillFromDetail(it, donDaNho.ChiTiet, false);
                        _items.Add(it);
                        daThem++;
                    }
                }
            }
            // Saves the new display order under the same lock as the list.
            lock (_khoaItems) _kho.GhiThuTu(_items.Select(i => i.OrderId).ToList());
            Say($"Đã tải thêm {daThem} đơn (đang có {_items.Count}/{TongDonMayChu}).");
            ItemsChanged?.Invoke();
            return daThem;
        }
        finally { _busy.Release(); }
    }

    /// <summary>
    /// Tìm trên máy chủ (theo từ khóa) những đơn chưa có trong danh sách đã tải và thêm vào.
    /// </summary>
    public async Task<int> TimTrenMayChuAsync(string tuKhoa, CancellationToken ct = default)
    {
        tuKhoa = (tuKhoa ?? "").Trim();
        // Keywords shorter than two characters return 0 without calling the server.
        if (tuKhoa.Length < 2) return 0;
        await _busy.WaitAsync(ct);
        try
        {
            // Only the first page of matches, up to SoDonMoiTrang orders, is added.
            var page = await _api.GetOrdersPageAsync(1, SoDonMoiTrang, domain: tuKhoa, ct: ct);
            var ds = page.DanhSach.Where(o => o.Status is not ("cancelled" or "rejected" or "refunded")).ToList();
            ds = LocDonQuanLy(ds);
            var sites = ListLocalHosts();
            int daThem = 0;
            lock (_khoaItems)
            {
                var daCo = new HashSet<string>(_items.Select(x => x.OrderId), StringComparer.OrdinalIgnoreCase);
                foreach (var o in ds)
                {
                    _kho.GhiTom(o);
                    if (daCo.Contains(o.OrderId)) continue;
                    var st = _state.Current.Get(o.OrderId);
                    st.Domain = o.Domain;
                    st.Customer = o.Customer;
                    var it = TaoItem(o, st);
                    it.OnThisServer = ServesAny(sites, new List<string> { o.Domain });
                    _items.Add(it);
                    daThem++;
                }
            }
            if (daThem > 0) { Say($"Tìm trên máy chủ \"{tuKhoa}\": thêm {daThem} đơn vào danh sách."); ItemsChanged?.Invoke(); }
            return daThem;
        }
        finally { _busy.Release(); }
    }

    /// <summary>
    /// Tải lại chi tiết cho các đơn cho trước — gọi khi người dùng thực sự chọn/xem chi tiết đơn đó.
    /// </summary>
    public async Task<int> TaiChiTietAsync(IReadOnlyList<string> ds, CancellationToken ct = default)
    {
        if (ds.Count == 0) return 0;
        _imLang = true;
        int n;
        try
        {
            n = await TaiChiTietSongSongAsync(ds, ct);
        }
        finally
        {
            _imLang = false;
        }
        ItemsChanged?.Invoke();
        return n;
    }

    /// <summary>
    /// Starts one task per order, with at most songSong (default 3) loading at once. Returns how
    /// many finished without error.
    /// </summary>
    private async Task<int> TaiChiTietSongSongAsync(IReadOnlyList<string> ds, CancellationToken ct, int songSong = 3)
    {
        int xong = 0;
        using var cong = new SemaphoreSlim(Math.Max(1, songSong));
        // Không dừng vì mỗi đơn — một đơn lỗi mặc kệ, đơn khác vẫn tải tiếp.
        await Task.WhenAll(ds.Select(async ma =>
        {
            // WaitAsync sits outside the try. A cancel while waiting for a slot escapes into
            // WhenAll and needs no Release. A cancel during a load is swallowed, and that order is
            // not counted.
            await cong.WaitAsync(ct);
            // Interlocked because concurrent tasks share the counter.
            try { await RefreshItemAsync(ma, ct); Interlocked.Increment(ref xong); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Debug($"[{ma}] không lấy được chi tiết: " + ex.Message, "cache"); }
            finally { cong.Release(); }
        }));
        return xong;
    }

    /// <summary>Xóa sạch bộ nhớ tạm (cache) để lần quét kế tiếp lấy lại hoàn toàn mới từ máy chủ.</summary>
    public void XoaCache()
    {
        _kho.XoaHet();
        DaNapTuCache = false;
        AppLog.Info("Đã xóa dữ liệu đã nhớ, lần quét sau sẽ tải lại toàn bộ.", "cache");
    }

    public SeldaDexApi Api => _api;
    public TelegramNotifier Telegram => _telegram;
    public CloudflareDns Cloudflare => _cloudflare;
    public ExchangeManager Exchange => _exchange;
    public PleskManager Plesk => _plesk;
    public IisManager Iis => _iis;
    public IReadOnlyList<IAppCertInstaller> Apps => _apps;
    public AccountInfo? Account => _account;
    public IReadOnlyList<AgentItem> Items { get { lock (_khoaItems) return _items.ToList(); } }

    /// <summary>
    /// Mutex toàn máy theo tên: tất cả instance của app trên cùng một máy (UI + Service) xếp
    /// hàng nhau, không bao giờ ghi file cấu hình IIS/Plesk/Exchange hay đặt TXT cùng lúc.
    /// Lấy và nhả trên cùng một thread riêng: Mutex tính theo thread, nên lấy khóa ở task
    /// bất kỳ rồi nhả vào task khác sẽ không khớp.
    /// </summary>
    private static async Task<T> WithMachineLockAsync<T>(Func<Task<T>> work, T busyValue, int waitSeconds = 300)
    {
        // Continuations run asynchronously so the awaiting caller never resumes on the lock
        // thread, which must stay parked until the work ends.
        var daLay = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var xongViec = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            // The "Global\" prefix makes the mutex visible across Windows sessions, so the service
            // and a desktop UI share one lock.
            using var mutex = new Mutex(false, @"Global\CyreLor.Work", out _);
            bool got;
            // Waits up to waitSeconds: 300 by default, 60 for the daily run.
            try { got = mutex.WaitOne(TimeSpan.FromSeconds(waitSeconds)); }
            catch (AbandonedMutexException) { got = true; } // tiến trình trước chết giữa chừng — vẫn nhận
            catch (Exception ex) { AppLog.Debug("Khóa toàn máy: " + ex.Message, "engine"); got = false; }
            daLay.TrySetResult(got);
            // If the lock was not taken, the thread just ends, and the using statement disposes
            // the mutex.
            if (!got) return;
            xongViec.Wait();
            try { mutex.ReleaseMutex(); } catch (Exception ex) { AppLog.Debug("Nhả khóa: " + ex.Message, "engine"); }
        }) { IsBackground = true, Name = "CyreLor.MachineLock" };
        thread.Start();

        if (!await daLay.Task)
        {
            AppLog.Warn("Có tiến trình khác đang xử lý, bỏ qua lượt này.", "engine");
            // On this path the lock thread has already exited, so nothing waits on the event.
            xongViec.Dispose();
            return busyValue;
        }
        // Setting the event in finally releases the mutex thread even when the work throws.
        try { return await work(); }
        finally { xongViec.Set(); }
    }

    private void Say(string msg)
    {
        AppLog.Info(msg, "engine");
        // Exceptions from Progress handlers are swallowed so a UI error cannot abort the
        // operation.
        try { Progress?.Invoke(msg); } catch { }
    }

    /// <summary>Số đơn trên máy chủ SeldaDex; TrangDaTai/TongSoTrang cho biết đã tải bao nhiêu.</summary>
    public int TongDonMayChu { get; private set; }
    public int TrangDaTai { get; private set; }
    public bool ConDonChuaTai => TrangDaTai < TongSoTrang;

    // ------------------------------------------------------------------
    // Đọc danh sách
    // ------------------------------------------------------------------

    /// <summary>
    /// Lấy đơn từ máy chủ, ghép tên miền vào chính xác trang nào dựa trên danh sách site đang
    /// chạy trên đúng máy này (IIS/Plesk), rồi xác định từng đơn có cài trên máy này hay chưa.
    /// </summary>
    public async Task<List<AgentItem>> RefreshAsync(CancellationToken ct = default)
    {
        await _busy.WaitAsync(ct);
        try
        {
            Say("Đang lấy danh sách đơn hàng từ SeldaDex…");

            // With DungPinDon set, account info is not fetched and Account stays null.
            if (_cfg.DungPinDon)
                _account = null;
            else
                _account = await _api.GetAccountAsync(ct);

            // Có lọc theo khách thì lấy đơn của từng khách; không thì lấy trang đầu tiên,
            // các trang sau tải dần (TaiThemTrangAsync).
            var orders = new List<OrderSummary>();
            var loc = _cfg.Current.Api.CustomerFilter;
            // With a customer filter, every order of each customer is fetched in full and paging
            // collapses to 1 of 1. ConDonChuaTai is then false, so TaiThemTrangAsync does nothing.
            if (loc.Count > 0)
            {
                foreach (var kh in loc)
                    orders.AddRange(await _api.GetOrdersAsync(customer: kh, ct: ct));
                TongDonMayChu = orders.Count;
                TrangDaTai = 1;
                TongSoTrang = 1;
            }
            else
            {
                var trangDau = await _api.GetOrdersPageAsync(1, SoDonMoiTrang, ct: ct);
                orders = trangDau.DanhSach;
                TongDonMayChu = trangDau.Tong;
                TongSoTrang = trangDau.SoTrang;
                TrangDaTai = 1;
            }
            // Cancelled, rejected and refunded orders are dropped before the management filter.
            // TaiThemTrangAsync and TimTrenMayChuAsync apply the same status list.
            orders = orders.Where(o => o.Status is not ("cancelled" or "rejected" or "refunded")).ToList();
            int boQuaTruoc = orders.Count;
            orders = LocDonQuanLy(orders);
            if (orders.Count < boQuaTruoc) Say($"Bỏ qua {boQuaTruoc - orders.Count} đơn không thuộc phạm vi máy này phụ trách.");
            var sites = ListLocalHosts();
            var items = new List<AgentItem>();
            int dungCache = 0;
            var canDoi = new List<string>();     // đơn có chi tiết đã nhớ nhưng đã thay đổi
            var chuaCo = new List<string>();     // đơn chưa có bản chi tiết trong cache
            foreach (var o in orders)
            {
                var st = _state.Current.Get(o.OrderId);
                st.Domain = o.Domain;
                st.Customer = o.Customer;
                var it = TaoItem(o, st);
                it.OnThisServer = ServesAny(sites, new List<string> { o.Domain });

                // Chi tiết đã nhớ còn khớp bản tóm tắt → dùng lại ngay; đổi → đưa vào danh sách cần tải lại.
                var donDaNho = _kho.Lay(o.OrderId);
                // DaDoi compares the order against the stored summary, so it must run before
                // GhiTom below overwrites that summary. Reversing the two would make every cached
                // order look unchanged.
                if (donDaNho?.ChiTiet != null && !_kho.DaDoi(o))
                {
                    FillFromDetail(it, donDaNho.ChiTiet, false);
                    // When a cached detail is used, matching widens from the main domain to all of
                    // the order's domains.
                    it.OnThisServer = ServesAny(sites, donDaNho.ChiTiet.AllDomains.ToList());
                    dungCache++;
                }
                else if (donDaNho?.ChiTiet != null) canDoi.Add(o.OrderId);
                else chuaCo.Add(o.OrderId);
                _kho.GhiTom(o);
                items.Add(it);
            }
            // Còn trang chưa tải: giữ lại các đơn đã nhớ không nằm trong trang vừa tải (không gọi API).
            if (ConDonChuaTai)
            {
                // Cached orders outside the loaded page are appended as stored, and OnThisServer
                // is not computed for them.
                var daCo = new HashSet<string>(items.Select(i => i.OrderId), StringComparer.OrdinalIgnoreCase);
                foreach (var don in _kho.LayTatCa())
                {
                    if (don.Tom == null || daCo.Contains(don.Tom.OrderId)) continue;
                    var it2 = TaoItem(don.Tom, _state.Current.Get(don.Tom.OrderId));
                    if (don.ChiTiet != null) FillFromDetail(it2, don.ChiTiet, false);
                    items.Add(it2);
                }
            }
            // The whole list is swapped in one step under the lock.
            lock (_khoaItems) _items = items;
            DaNapTuCache = false;
            DonVuaDoi = canDoi;
            DonChuaCoChiTiet = chuaCo;
            _state.Current.LastScan = DateTime.Now;
            _state.Save();
            // Saves the display order so the next start shows the same sequence.
            _kho.GhiThuTu(items.Select(i => i.OrderId));
            // Cleanup runs only once every page is loaded; otherwise cached orders from pages not
            // yet fetched would be removed.
            if (!ConDonChuaTai) _kho.DonDep(items.Select(i => i.OrderId));

            Say($"Đã lấy {items.Count}" + (TongDonMayChu > items.Count ? $"/{TongDonMayChu}" : "")
                + $" đơn ({items.Count(i => i.OnThisServer)} tên miền có trên máy này)"
                + (dungCache > 0 ? $"; {dungCache} đơn không đổi nên dùng lại dữ liệu đã nhớ" : "")
                + (canDoi.Count > 0 ? $"; {canDoi.Count} đơn có thay đổi cần tải lại" : "") + ".");
            ItemsChanged?.Invoke();
            return items;
        }
        finally { _busy.Release(); }
    }

    // ------------------------------------------------------------------
    // Lọc danh sách
    // ------------------------------------------------------------------

    /// <summary>Lọc danh sách đơn lại theo cấu hình quản lý (Cấu hình → Quản lý đơn, mặc định QuanLy.CheDo == TatCa).</summary>
    public List<OrderSummary> LocDonQuanLy(List<OrderSummary> ds)
    {
        var q = _cfg.Current.QuanLy;
        switch (q.CheDo)
        {
            case CheDoQuanLy.DanhSach:
                if (q.DanhSachDon.Count == 0) return ds;   // danh sách rỗng ≈ không lọc
                var chon = new HashSet<string>(q.DanhSachDon, StringComparer.OrdinalIgnoreCase);
                return ds.Where(o => chon.Contains(o.OrderId)).ToList();
            case CheDoQuanLy.TenMien:
                if (q.MauTenMien.Count == 0) return ds;    // mẫu rỗng ≈ không lọc
                return ds.Where(o => TenMienKhopMau(o, q.MauTenMien)).ToList();
            // This mode matches the main domain and the SANs against the sites on this machine.
            case CheDoQuanLy.TrenMayNay:
                var sites = ListLocalHosts();
                return ds.Where(o => ServesAny(sites, TatCaTenMien(o))).ToList();
            default: // TatCa
                return ds;
        }
    }

    /// <summary>Lọc đơn theo site/bảng host thực tế của máy chủ này, không phụ thuộc tiến độ lấy chi tiết.</summary>
    public List<OrderSummary> LocDonQuanLyTheoMay(IEnumerable<OrderSummary> ds)
    {
        var sites = ListLocalHosts();
        return ds.Where(o => ServesAny(sites, TatCaTenMien(o))).ToList();
    }

    private static List<string> TatCaTenMien(OrderSummary o)
        => new List<string> { o.Domain }.Concat(o.San).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Mẫu tên miền: "*.example.com" hoặc "example.com" (cả miền và mọi tên miền phụ dưới nó).</summary>
    public static bool TenMienKhopMau(OrderSummary o, IEnumerable<string> mau)
    {
        // Leading "*" and "." are stripped on both sides, so the pattern "*.example.com" matches
        // "example.com" and "a.example.com". The "." in EndsWith keeps "notexample.com" from
        // matching.
        var mien = TatCaTenMien(o).Select(x => x.TrimStart('*', '.').ToLowerInvariant()).ToList();
        foreach (var raw in mau)
        {
            var m = (raw ?? "").Trim().TrimStart('*', '.').ToLowerInvariant();
            if (m.Length == 0) continue;
            if (mien.Any(x => x == m || x.EndsWith("." + m, StringComparison.Ordinal))) return true;
        }
        return false;
    }

    /// <summary>
    /// Order data comes from the summary. Ignored, the manual-DCV fields, LastError and the DCV
    /// method come from local state.
    /// </summary>
    private static AgentItem TaoItem(OrderSummary o, OrderState st) => new()
    {
        OrderId = o.OrderId, Order = o.Order, Domain = o.Domain,
        ProductName = o.Product?.Name ?? "", Brand = o.Product?.Brand ?? "",
        Customer = o.Customer, Status = o.Status, ValidTill = o.ValidTill, DaysLeft = o.DaysLeft,
        San = o.San, OrderValidTill = o.OrderValidTill, ReissuePending = o.ReissuePending,
        Ignored = st.Ignored, NeedsManualDcv = st.NeedsManualDcv, ManualInstructions = st.ManualInstructions, LastError = st.LastError,
        DcvState = st.DcvMethod
    };

    /// <summary>Tải lại chi tiết một đơn và cập nhật (hoặc thêm) dòng của nó trong danh sách.</summary>
    public async Task<AgentItem> RefreshItemAsync(string orderId, CancellationToken ct = default)
    {
        var d = await _api.GetOrderDetailsAsync(orderId, ct);

        // Đang chờ cấp lại: hỏi trạng thái mới nhất (force) rồi đọc lại chi tiết.
        if (d.ReissuePending)
        {
            try
            {
                Say($"[{orderId}] Đang hỏi nhà cung cấp xem chứng chỉ mới đã cấp chưa…");
                // Forces a fresh provider status, then clears the cached copy so the reload does
                // not return the old pending detail. On any error the first detail is kept.
                await _api.GetOrderStatusAsync(orderId, refresh: true, ct);
                _api.XoaNhoTam(orderId);
                var moi = await _api.GetOrderDetailsAsync(orderId, ct);
                if (!moi.ReissuePending) Say($"[{orderId}] Nhà cung cấp đã cấp chứng chỉ mới.");
                d = moi;
            }
            catch (Exception ex) { AppLog.Debug($"[{orderId}] Đồng bộ trạng thái: {ex.Message}", "engine"); }
        }
        // Tìm-hoặc-thêm dòng trong danh sách dưới khóa, để dòng chưa có vẫn vào danh sách.
        AgentItem it;
        // Find-or-add under the lock, so an order not yet in the list still gets a row.
        lock (_khoaItems)
        {
            it = _items.FirstOrDefault(i => i.OrderId.Equals(orderId, StringComparison.OrdinalIgnoreCase))
                ?? new AgentItem { OrderId = orderId };
            FillFromDetail(it, d);
            // Keeps the stored summary alongside the new detail.
            _kho.GhiChiTiet(orderId, d, _kho.Lay(orderId)?.Tom);
            if (!_items.Contains(it)) _items.Add(it);
        }
        // Suppressed while a batch loads; the batch raises one event itself.
        if (!_imLang) ItemsChanged?.Invoke();
        return it;
    }

    private void FillFromDetail(AgentItem item, OrderDetail d, bool doLocal = true)
    {
        item.Domain = d.Domain;
        item.San = d.San;
        item.Status = d.Status;
        // When the detail lacks a product or a date, the row keeps its current value.
        item.ProductName = d.Product?.Name ?? item.ProductName;
        item.Brand = d.Product?.Brand ?? item.Brand;
        item.ValidTill = d.ValidTill ?? item.ValidTill;
        item.OrderValidTill = d.OrderValidTill;
        // The earliest provider-assigned reissue date, or null when there is none.
        item.NextReissue = d.NextReissueDates.Count > 0 ? d.NextReissueDates.Min() : null;
        item.ReissuePending = d.ReissuePending;
        item.ReissueSince = d.ReissueSince;
        item.DaCoChiTiet = true;
        // Whole calendar days, floored. Example: ValidTill on the 10th at 23:00 and today the 9th
        // gives 1. The value is negative once the certificate has expired.
        if (d.ValidTill.HasValue)
            item.DaysLeft = (int)Math.Floor((d.ValidTill.Value.Date - DateTime.Today).TotalDays);

        // doLocal = false: bỏ qua việc đọc IIS/Plesk (tốn thời gian) khi chỉ nạp dữ liệu đã nhớ.
        if (!doLocal) return;
        var sites = ListLocalHosts();
        item.OnThisServer = ServesAny(sites, d.AllDomains.ToList());
        item.Install = DetectInstallState(d, sites, out var where, out var thumb, out var notAfter);
        item.InstalledOn = where;
        item.LocalThumbprint = thumb;
        item.LocalCertNotAfter = notAfter;
    }

    /// <summary>Danh sách site/app đang chạy trên máy này — bỏ qua máy chủ không cài phần mềm tương ứng.</summary>
    private List<WebSiteInfo> ListLocalHosts()
    {
        var list = new List<WebSiteInfo>();
        try { if (_iis.IsAvailable) list.AddRange(_iis.ListSites()); }
        catch (Exception ex) { AppLog.Debug("IIS: " + ex.Message, "engine"); }
        try { if (_plesk.IsAvailable) list.AddRange(_plesk.ListSites()); }
        catch (Exception ex) { AppLog.Debug("Plesk: " + ex.Message, "engine"); }
        foreach (var a in _apps.Where(a => a.Enabled))
        {
            try
            {
                var hosts = a.KnownDomains().ToList();
                if (hosts.Count > 0) list.Add(new WebSiteInfo { Name = a.Name, Source = HostSource.Manual, Hosts = hosts });
            }
            catch { /* bỏ qua ứng dụng lỗi */ }
        }
        return list;
    }

    /// <summary>Một trong các tên miền của đơn có khớp host nào trên máy này không (có ký tự đại diện).</summary>
    private static bool ServesAny(List<WebSiteInfo> sites, List<string> domains)
        => domains.Any(d => !string.IsNullOrWhiteSpace(d)
            && sites.Any(s => s.Hosts.Any(h => CertTools.DomainMatches(d, h) || CertTools.DomainMatches(h, d))));

    /// <summary>
    /// Tìm chứng chỉ của đơn trong kho máy (đúng vân tay) và kiểm tra nó có được gắn vào
    /// site nào trên máy này không.
    /// </summary>
    private InstallState DetectInstallState(OrderDetail d, List<WebSiteInfo> sites,
        out string where, out string thumb, out DateTime? notAfter)
    {
        where = ""; thumb = ""; notAfter = null;
        // No certificate on the order gives Missing without touching the store.
        if (string.IsNullOrWhiteSpace(d.Crt)) return InstallState.Missing;

        string orderThumb;
        try
        {
            using var parsed = X509Certificate2.CreateFromPem(d.Crt);
            orderThumb = parsed.Thumbprint;
        }
        catch { return InstallState.Unknown; }

        var cert = CertTools.FindInStore(orderThumb);
        // One-directional: the order's domain is tested against the site's host pattern, unlike
        // ServesAny.
        var khopSite = sites.Where(s => s.Hosts.Any(h => d.AllDomains.Any(dm => CertTools.DomainMatches(dm, h)))).ToList();
        // Neither a matching site nor the order's certificate in the store.
        if (khopSite.Count == 0 && cert == null) return InstallState.NotOnThisServer;

        where = string.Join(", ", khopSite.Select(s => $"{s.Source}:{s.Name}"));

        // Có site khớp tên miền đang gắn đúng vân tay của đơn → đã cài.
        var coVanTay = khopSite.Where(s => !string.IsNullOrWhiteSpace(s.CertThumbprint)).ToList();
        if (coVanTay.Any(s => s.CertThumbprint.Equals(orderThumb, StringComparison.OrdinalIgnoreCase)))
        {
            thumb = orderThumb; notAfter = cert?.NotAfter;
            return InstallState.Installed;
        }
        // A matching site binds some other certificate. The first such site's thumbprint and
        // expiry are reported.
        if (coVanTay.Count > 0)
        {
            var certSite = CertTools.FindInStore(coVanTay[0].CertThumbprint);
            thumb = coVanTay[0].CertThumbprint; notAfter = certSite?.NotAfter;
            return InstallState.Outdated;
        }
        // Site chưa gán vân tay nào: chứng chỉ đã có trong kho máy.
        if (cert != null)
        {
            thumb = orderThumb; notAfter = cert.NotAfter;
            // In the store, with a matching site that binds nothing: Outdated. In the store, with
            // no matching site: Installed.
            return khopSite.Count > 0 ? InstallState.Outdated : InstallState.Installed;
        }
        return InstallState.Missing;
    }

    // ------------------------------------------------------------------
    // Cài chứng chỉ lên máy này
    // ------------------------------------------------------------------

    public Task<InstallResult> InstallAsync(string orderId, CancellationToken ct = default)
        => WithMachineLockAsync(() => InstallCoreAsync(orderId, ct),
            new InstallResult(false, "Tiến trình khác đang xử lý, thử lại sau.", new()));

    /// <summary>
    /// Builds a PFX from the order's certificate, CA chain and resolved key, imports it into the
    /// machine store, then hands it to every available target. Any exception ends in Fail.
    /// </summary>
    private async Task<InstallResult> InstallCoreAsync(string orderId, CancellationToken ct)
    {
        var st = _state.Current.Get(orderId);
        try
        {
            Say($"[{orderId}] Đang tải chứng chỉ…");
            var d = await _api.GetOrderDetailsAsync(orderId, ct);
            if (string.IsNullOrWhiteSpace(d.Crt))
                return Fail(st, orderId, "Đơn chưa có chứng chỉ (chưa cấp xong).");

            // The key is resolved before anything is written to the machine store, so a missing
            // key leaves the machine untouched.
            var key = ResolveKey(d, out var keySource);
            if (string.IsNullOrWhiteSpace(key))
                return Fail(st, orderId,
                    "Không có khóa riêng khớp chứng chỉ trên máy này. Hãy bấm Cấp lại để app tự sinh CSR + khóa, hoặc chuyển chế độ khóa sang \"Lấy khóa từ SeldaDex\" trong Cấu hình.");

            // A fresh random password protects this PFX. The same password goes to every
            // installer, including Exchange.
            var pass = CertTools.RandomPassword();
            var pfx = CertTools.BuildPfx(d.Crt, d.Ca, key, pass);
            // Nhãn hiển thị trong kho máy, kèm ngày cài.
            var friendly = $"SeldaDex {d.Domain} {DateTime.Now:yyyy-MM-dd}";
            var installed = CertTools.InstallToMachineStore(pfx, pass, friendly);
            Say($"[{orderId}] Đã nạp chứng chỉ vào kho máy ({keySource}), vân tay {installed.Thumbprint}");

            var req = new CertInstallRequest
            {
                Thumbprint = installed.Thumbprint,
                PfxPath = installed.PfxPath,
                PfxPassword = pass,
                CrtPem = d.Crt,
                CaPem = d.Ca,
                KeyPem = key,
                Domains = d.AllDomains.ToList(),
                FriendlyName = friendly
            };

            var messages = new List<string>();
            var targets = new List<string>();
            bool anyOk = false;

            // Ghi lại tiến trình nào đang nghe cổng 443 để chẩn đoán và cảnh báo bên dưới.
            List<PortListener> owners = new();
            // Failing to read the port owners is not fatal. An empty owner list also suppresses
            // the port warning below.
            try { owners = PortOwner.Listeners(443); }
            catch (Exception ex) { AppLog.Warn("Không đọc được cổng 443: " + ex.Message, "engine"); }
            var thongTinCong = owners.Count == 0 ? "Không có tiến trình nào nghe cổng 443."
                : "Cổng 443 do " + string.Join(" + ", owners.Select(o => o.Describe())) + " giữ.";
            messages.Add(thongTinCong);
            AppLog.Info($"[{orderId}] {thongTinCong}", "engine");

            // Every available target is tried independently, and one success is enough for anyOk.
            // The order is Plesk, IIS, Exchange, then the apps.
            if (_plesk.IsAvailable)
            {
                var r = _plesk.InstallCertificate(d.Domain, req);
                messages.Add("Plesk: " + r.Message);
                if (r.Success) { anyOk = true; targets.Add("Plesk"); }
            }
            if (_iis.IsAvailable)
            {
                var r = _iis.InstallCertificate(d.Domain, req);
                messages.Add("IIS: " + r.Message);
                if (r.Success) { anyOk = true; targets.Add("IIS"); }
            }
            if (ExchangeInstall(d, req, messages)) { anyOk = true; targets.Add("Exchange"); }

            // Ứng dụng chuyên dụng: chỉ cài khi ứng dụng có mặt và (nếu khai tên miền) khớp tên miền của đơn.
            foreach (var app in _apps.Where(a => a.Enabled))
            {
                if (!app.Detect(out _)) continue;
                var hosts = app.KnownDomains().ToList();
                // An app that declares no hosts installs for every order.
                if (hosts.Count > 0 && !hosts.Any(h => req.Domains.Any(dm => CertTools.DomainMatches(dm, h)))) continue;
                var r = app.Install(req);
                messages.Add($"{app.Name}: {r.Message}");
                if (r.Success) { anyOk = true; targets.Add(app.Name); }
            }

            // Ai thực sự đang giữ 443 mà chưa có bên cài nào nhận → ghi rõ, để người dùng xử lý tay.
            var ownerSet = owners.Select(o => o.Kind).Distinct().ToList();
            // Http.sys counts as served when IIS, Plesk or Exchange succeeded; Apache and nginx
            // count when an app target with that prefix succeeded. One covered owner is enough to
            // skip the warning.
            bool daPhuCong = ownerSet.Any(k =>
                (k == PortOwnerKind.HttpSys
                    && (targets.Contains("IIS") || targets.Contains("Plesk") || targets.Contains("Exchange")))
                || (k == PortOwnerKind.Apache && targets.Any(t => t.StartsWith("Apache")))
                || (k == PortOwnerKind.Nginx && targets.Any(t => t.StartsWith("nginx", StringComparison.OrdinalIgnoreCase))));
            if (ownerSet.Count > 0 && !daPhuCong)
            {
                var chuNhanKhac = owners.Where(o => o.Kind == PortOwnerKind.Other).Select(o => o.Describe()).ToList();
                // If only known server kinds hold port 443, a generic warning is added. Any other
                // process gets an unsupported-software warning that names it.
                if (chuNhanKhac.Count == 0)
                    messages.Add("CẢNH BÁO: chứng chỉ đã cài vào "
                        + (targets.Count > 0 ? string.Join(", ", targets) : "kho máy")
                        + $" nhưng cổng 443 lại do {string.Join(" + ", owners.Select(o => o.Describe()))} phục vụ — khách truy cập vẫn thấy chứng chỉ cũ. Kiểm tra cấu hình phần mềm đó.");
                else
                    messages.Add($"CẢNH BÁO: cổng 443 do {string.Join(", ", chuNhanKhac)} giữ — app chưa hỗ trợ cài tự động cho phần mềm này (proxy/ứng dụng khác); hãy dùng mục Xuất tệp (hook) hoặc cài tay.");
                AppLog.Warn($"[{orderId}] {messages.Last()}", "engine");
            }

            // Chuỗi CA trả kèm chứng chỉ → kho CA trung gian của máy. Thất bại không chặn luồng chính.
            if (_cfg.Current.RootCa.AutoInstallIntermediates && !string.IsNullOrWhiteSpace(d.Ca))
            {
                // A failed import adds no message and does not stop the install.
                var (okInt, msgInt) = RootCaManager.Import(System.Text.Encoding.UTF8.GetBytes(d.Ca),
                    asRoot: false, sourceLabel: "chuỗi CA của đơn " + orderId);
                if (okInt) messages.Add("Chuỗi CA: " + msgInt);
            }

            // Bảo đảm có root CA đi kèm app cho chứng chỉ này.
            if (_cfg.Current.RootCa.AutoInstallBundledRoots)
            {
                using var leaf = X509Certificate2.CreateFromPem(d.Crt);
                var (okRoot, msgRoot) = RootCaManager.EnsureBundledRoots(leaf);
                if (okRoot) messages.Add("Root: " + msgRoot);
                else AppLog.Info("Kiểm tra root: " + msgRoot, "rootca");
            }

            // Chuỗi tương thích cho máy cũ.
            if (_cfg.Current.RootCa.PreferLegacyChain)
            {
                using var leaf = X509Certificate2.CreateFromPem(d.Crt);
                var (_, logChain) = RootCaManager.PreferLegacyChain(leaf, true);
                messages.Add("Chuỗi tin cậy: " + logChain);

                // At most the first five domains are passed.
                var (needsRestart, apDuoc, logCompat) = CompatChain.Apply(leaf, d.AllDomains.Take(5), _cfg.Current.RootCa.CompatDisableAutoUpdate);
                if (needsRestart || !apDuoc) messages.Add("Chuỗi tương thích: " + logCompat);
                else AppLog.Info("Chuỗi tương thích: " + logCompat, "rootca");
                if (needsRestart)
                    await _telegram.NotifyAsync(
                        "Cần khởi động lại máy chủ (" + d.Domain + ")", logCompat, true, ct);
            }

            // State is written even when no target succeeded. LastError is cleared on success;
            // otherwise it holds every message.
            st.InstalledThumbprint = installed.Thumbprint;
            st.InstalledAt = DateTime.Now;
            st.CurrentCertFrom = d.ValidFrom;
            st.InstalledTargets = targets;
            st.LastError = anyOk ? "" : string.Join(" | ", messages);
            st.LastCheckAt = DateTime.Now;
            _state.Save();

            // The TLS test runs only when enabled and after at least one target succeeded.
            if (anyOk && _cfg.Current.RootCa.TestAfterInstall)
            {
                var t = await TestAsync(orderId, ct);
                foreach (var r in t)
                    messages.Add($"Kiểm tra {r.Host}: " + (r.Ok ? "đạt" : "chưa đạt — " + string.Join("; ", r.Problems.DefaultIfEmpty(r.Error))));
            }

            var summary = string.Join("\n", messages);
            await _telegram.NotifyAsync(anyOk ? $"Đã cài chứng chỉ {d.Domain}" : $"Cài chứng chỉ {d.Domain} chưa xong",
                $"Đơn {orderId}\nHết hạn: {installed.NotAfter:dd/MM/yyyy}\n{summary}", anyOk, ct);
            // Reloads the row so Install and the thumbprint reflect the new binding.
            await RefreshItemAsync(orderId, ct);
            return new InstallResult(anyOk, summary, targets);
        }
        catch (Exception ex)
        {
            return Fail(st, orderId, ex.Message);
        }
    }

    /// <summary>Cài thêm chứng chỉ vào Exchange nếu máy có cài Exchange.</summary>
    private bool ExchangeInstall(OrderDetail d, CertInstallRequest req, List<string> messages)
    {
        var ex = _cfg.Current.Exchange;
        var info = ExchangeManager.Detect();
        // Enabled null follows detection. An explicit true still needs Exchange to be detected.
        if (!(ex.Enabled ?? info.Installed) || !info.Installed) return false;

        // When no services are configured, only IIS is used.
        var services = new List<string>(ex.Services.Count > 0 ? ex.Services : new() { "IIS" });
        // Chỉ gán SMTP khi chứng chỉ bao trùm đủ tên; nếu không, giữ chứng chỉ SMTP cũ để không gãy luồng thư.
        if (services.Any(s => s.Equals("SMTP", StringComparison.OrdinalIgnoreCase)) && ex.SmtpOnlyIfCovered)
        {
            var (duTen, thieu) = _exchange.CheckCoverage(req.Domains);
            if (!duTen)
            {
                services.RemoveAll(s => s.Equals("SMTP", StringComparison.OrdinalIgnoreCase));
                messages.Add($"Exchange: bỏ bật SMTP vì chứng chỉ thiếu tên {string.Join(", ", thieu.Take(5))}{(thieu.Count > 5 ? "…" : "")} (giữ chứng chỉ SMTP cũ để không gãy luồng thư).");
            }
        }
        if (services.Count == 0)
        {
            messages.Add("Exchange: không có dịch vụ nào được chọn.");
            return false;
        }

        // Services are passed as a comma-separated list.
        var r = _exchange.InstallCertificate(req.PfxPath, req.PfxPassword, string.Join(",", services), ex.RestartIisAfterInstall);
        messages.Add("Exchange: " + r.Message);
        return r.Success;
    }

    /// <summary>
    /// Xác định khóa riêng để đóng gói PFX: ưu tiên khóa sinh trên máy khớp chứng chỉ; chế độ
    /// Tự động mới rơi sang khóa SeldaDex trả về (phải khớp chứng chỉ).
    /// Trả về "" nếu không có khóa phù hợp.
    /// </summary>
    private string ResolveKey(OrderDetail d, out string source)
    {
        var mode = _cfg.Current.Cert.KeyMode;
        source = "";
        // Local mode uses only a key generated on this machine. Auto mode tries the local key
        // first, then the API key. Any other mode uses the API key only.
        if (mode is KeyMode.Local or KeyMode.Auto)
        {
            var local = CsrFactory.FindKeyFileForCertificate(d.Crt);
            if (local != null)
            {
                source = "khóa sinh tại máy chủ (" + Path.GetFileName(local) + ")";
                return File.ReadAllText(local);
            }
            // Local mode never falls back to the API key.
            if (mode == KeyMode.Local)
            {
                AppLog.Warn($"[{d.OrderId}] Không có khóa riêng nào trên máy khớp với chứng chỉ này.", "engine");
                return "";
            }
        }

        // The API key is used only when it matches the certificate.
        if (!string.IsNullOrWhiteSpace(d.Key) && CsrFactory.KhopKhoa(d.Crt, d.Key))
        {
            source = "khóa lấy từ SeldaDex";
            return d.Key;
        }
        if (!string.IsNullOrWhiteSpace(d.Key))
            AppLog.Warn($"[{d.OrderId}] Khóa SeldaDex trả về KHÔNG khớp chứng chỉ hiện tại — bỏ qua.", "engine");
        return "";
    }

    /// <summary>
    /// Records the error in state, saves, logs it, tells Progress, and returns a failure with no
    /// targets.
    /// </summary>
    private InstallResult Fail(OrderState st, string orderId, string message)
    {
        st.LastError = message;
        st.LastCheckAt = DateTime.Now;
        _state.Save();
        AppLog.Error($"[{orderId}] {message}", null, "engine");
        try { Progress?.Invoke($"[{orderId}] {message}"); } catch { }
        return new InstallResult(false, message, new List<string>());
    }

    // ------------------------------------------------------------------
    // Cấp lại
    // ------------------------------------------------------------------

    public Task<InstallResult> ReissueAsync(string orderId, string? forceMethod = null, CancellationToken ct = default)
        => WithMachineLockAsync(() => ReissueCoreAsync(orderId, forceMethod, null, null, ct),
            new InstallResult(false, "Tiến trình khác đang xử lý, thử lại sau.", new()));

    public Task<InstallResult> ReissueAsync(string orderId, string? forceMethod, string? csrPem, CancellationToken ct = default)
        => WithMachineLockAsync(() => ReissueCoreAsync(orderId, forceMethod, csrPem, null, ct),
            new InstallResult(false, "Tiến trình khác đang xử lý, thử lại sau.", new()));

    /// <summary>Cấp lại, chọn luôn địa chỉ nhận thư cho xác thực bằng <c>email</c>.</summary>
    public Task<InstallResult> ReissueAsync(string orderId, string? forceMethod, string? csrPem,
        string? emailXacThuc, CancellationToken ct = default)
        => WithMachineLockAsync(() => ReissueCoreAsync(orderId, forceMethod, csrPem, emailXacThuc, ct),
            new InstallResult(false, "Tiến trình khác đang xử lý, thử lại sau.", new()));

    /// <summary>
    /// Sends a reissue with the chosen method and CSR, resets DCV state and places the new values.
    /// If the provider has already issued, it installs at once.
    /// </summary>
    private async Task<InstallResult> ReissueCoreAsync(string orderId, string? forceMethod, string? csrSan, string? emailXacThuc, CancellationToken ct)
    {
        var st = _state.Current.Get(orderId);
        try
        {
            var d = await _api.GetOrderDetailsAsync(orderId, ct);
            if (d.Locked) return Fail(st, orderId, "Đơn đang bị khóa thao tác trên hệ thống SeldaDex.");

            var method = forceMethod ?? ChooseDcvMethod(d);
            var tenMienCap = d.AllDomains.ToList();
            // An order with no domains falls back to its main domain only.
            if (tenMienCap.Count == 0) tenMienCap = new List<string> { d.Domain };

            // Wildcard không thể xác thực bằng tệp HTTP — chuyển sang DNS.
            if (DcvCalculator.IsWildcard(tenMienCap) && method is "http" or "https")
            {
                Say($"[{orderId}] {d.Domain} là wildcard nên chuyển xác thực từ {method} sang CNAME.");
                method = "dns";
            }

            Say($"[{orderId}] Gửi yêu cầu cấp lại cho {d.Domain} (xác thực {method})…");
            string? csr = null;
            // A non-blank csrSan is sent as is. A null csrSan means a CSR and key are generated
            // when the key mode is Local or Auto. A blank but non-null csrSan means no CSR is sent
            // or generated.
            if (!string.IsNullOrWhiteSpace(csrSan))
            {
                // Người dùng đã tạo CSR trong app — dùng luôn, không sinh CSR mới.
                csr = csrSan;
                st.LastCsrPem = csrSan;
                st.Brand = d.Product?.Brand ?? "";
                Say($"[{orderId}] Dùng CSR do người dùng tạo trong app.");
            }
            else if ((csrSan == null) && _cfg.Current.Cert.KeyMode is KeyMode.Local or KeyMode.Auto)
            {
                // Sinh CSR + khóa riêng ngay trên máy chủ, SAN lấy từ đơn (hoặc tên miền chính).
                var san = d.San.Count > 0 ? d.San : new() { d.Domain };
                // The SAN list comes from the order, or is just the main domain when empty.
                var c = _cfg.Current.Cert.Csr;
                var gen = CsrFactory.Create(d.Domain, san, _cfg.Current.Cert.KeySize,
                    c.Organization, c.Department, c.Locality, c.State, c.Country, c.Email);
                csr = gen.CsrPem;
                st.LastCsrPem = gen.CsrPem;
                st.Brand = d.Product?.Brand ?? "";
                Say($"[{orderId}] Đã sinh CSR + khóa riêng tại máy chủ ({Path.GetFileName(gen.KeyFile)}).");
            }

            // Xác thực bằng thư: email truyền vào hoặc email của đơn; không có thì lấy địa chỉ đầu tiên nhà cung cấp trả về.
            var emailNhan = !string.IsNullOrWhiteSpace(emailXacThuc) ? emailXacThuc : d.ApproverEmail;
            // The approval email comes from the argument, then the order's approver, then the
            // first address the provider lists.
            if (method == "email" && string.IsNullOrWhiteSpace(emailNhan))
            {
                var handles = await _api.GetDomainEmailsAsync(orderId, null, ct);
                if (handles.Count == 0)
                    return Fail(st, orderId, "Xác thực bằng thư cần địa chỉ quản trị của tên miền, nhà cung cấp chưa trả về danh sách nào.");
                emailNhan = handles[0];
                Say($"[{orderId}] Chưa chọn địa chỉ nhận thư, dùng {emailNhan}.");
            }

            await _api.ReissueOrderAsync(orderId, csr, d.San, method, emailNhan, ct);
            st.LastReissueAt = DateTime.Now;
            st.LastReissueResult = "Đã gửi yêu cầu cấp lại (" + method + ")";
            // Resets attempts and the manual flags so MaxAttempts counts from this reissue.
            st.DcvMethod = method;
            st.DcvAttempts = 0;
            st.NeedsManualDcv = false;
            st.ManualInstructions = "";
            st.LastError = "";
            _state.Save();
            await _telegram.NotifyAsync("Đã gửi cấp lại " + d.Domain, "Đơn " + orderId + "\nPhương thức xác thực: " + method, true, ct);

            // Cấp lại xong thì lấy giá trị xác thực mới và đặt luôn.
            var dcv = await ValidateCoreAsync(orderId, ct);

            // Hỏi trạng thái ngay: nếu chứng chỉ mới đã cấp thì cài luôn (khi bật AutoInstall).
            try
            {
                // The cached detail is cleared before the status call and again before the reload,
                // so neither read returns data from before the reissue.
                _api.XoaNhoTam(orderId);
                var stApi = await _api.GetOrderStatusAsync(orderId, refresh: true, ct);
                // Either a certificate or status "active" triggers the check. Installation happens
                // only when the detail no longer shows a pending reissue.
                if (!string.IsNullOrWhiteSpace(stApi.Crt) || stApi.Status == "active")
                {
                    _api.XoaNhoTam(orderId);
                    var moi = await _api.GetOrderDetailsAsync(orderId, ct);
                    if (!moi.ReissuePending)
                    {
                        Say($"[{orderId}] Nhà cung cấp đã cấp ngay chứng chỉ mới.");
                        if (_cfg.Current.Cert.AutoInstall)
                        {
                            // Core variants are used here and for the validation above because
                            // this code already holds the machine lock. The public wrappers would
                            // wait for that lock from another thread until they time out.
                            var ir = await InstallCoreAsync(orderId, ct);
                            return new InstallResult(ir.Success, (ir.Success ? "Đã cấp lại và cài luôn. " : "Đã cấp lại nhưng chưa cài được. ") + ir.Message, ir.Sites);
                        }
                    }
                }
            }
            catch (Exception ex) { AppLog.Debug($"[{orderId}] Hỏi trạng thái sau cấp lại: {ex.Message}", "engine"); }
            // Success means the request was sent; the DCV message tells whether values were
            // placed. Sites holds the method.
            return new InstallResult(true, "Đã gửi yêu cầu cấp lại. " + dcv.Message, new() { method });
        }
        catch (Exception ex)
        {
            return Fail(st, orderId, "Cấp lại thất bại: " + ex.Message);
        }
    }

    /// <summary>
    /// Chọn phương thức xác thực theo thứ tự trong cấu hình, lấy cái đầu tiên app tự làm được trên máy này;
    /// không có thì wildcard dùng DNS, còn lại dùng file HTTP.
    /// </summary>
    private string ChooseDcvMethod(OrderDetail d)
    {
        var tenMienCap = d.AllDomains.ToList();
        if (tenMienCap.Count == 0) tenMienCap = new List<string> { d.Domain };
        var offered = DcvCalculator.MethodsFor(tenMienCap);
        // MethodsFor returns two entries only for wildcard orders.
        var requiresDns = offered.Count == 2;
        // The configured order decides. Names not offered for this order, and unknown names, are
        // skipped.
        foreach (var pref in _cfg.Current.Dcv.Order)
        {
            var name = pref.ToLowerInvariant();
            if (!offered.Contains(name)) continue;
            switch (name)
            {
                case "http": case "https":
                    if (_httpDcv.WebRootsFor(d.Domain).Any()) return name;   // file HTTP ghi được trên máy này
                    break;
                case "dns":
                    if (_cfg.Current.Dcv.CloudflareEnabled && !string.IsNullOrWhiteSpace(_cfg.CloudflareToken)) return "dns";
                    break;
                case "email":
                    if (!string.IsNullOrWhiteSpace(d.ApproverEmail)) return "email";
                    break;
            }
        }
        // Không tự ghi được file/DNS: wildcard bắt buộc DNS, còn lại vẫn ưu tiên file
        // HTTP (khách sẽ thấy yêu cầu tự đặt).
        return requiresDns ? "dns" : "http";
    }

    /// <summary>
    /// Khi nhà cung cấp chưa trả giá trị xác thực: tự tính theo công thức từ CSR (chỉ với thương hiệu/sản phẩm hỗ trợ).
    /// </summary>
    private List<DcvChallenge> SelfComputedChallenges(OrderState st, OrderDetail d)
    {
        // The CSR last recorded on this machine takes precedence over the one on the order.
        var csr = !string.IsNullOrWhiteSpace(st.LastCsrPem) ? st.LastCsrPem : d.Csr;
        var brand = !string.IsNullOrWhiteSpace(d.Product?.Brand) ? d.Product.Brand : st.Brand;
        if (string.IsNullOrWhiteSpace(csr))
            return new();
        // Either the brand or the product name must match the supported list.
        if (!DcvCalculator.SupportsFormula(brand) && !DcvCalculator.SupportsFormula(d.Product?.Name ?? ""))
            return new();
        var names = d.AllDomains.ToList();
        if (names.Count == 0) names.Add(d.Domain);
        // Method priority: local state, then the order, then ChooseDcvMethod.
        var method = !string.IsNullOrWhiteSpace(st.DcvMethod) ? st.DcvMethod
            : !string.IsNullOrWhiteSpace(d.DcvMethod) ? d.DcvMethod : ChooseDcvMethod(d);
        // A single wildcard name forces DNS for every name.
        if (DcvCalculator.IsWildcard(names)) method = "dns";
        List<DcvChallenge> list;
        try
        {
            list = DcvCalculator.Build(csr, names, method, d.UniqueCode);
        }
        catch (Exception ex)
        {
            AppLog.Debug($"[{d.OrderId}] Không tính được giá trị xác thực từ CSR: " + ex.Message, "dcv");
            return new();
        }
        if (list.Count > 0)
            Say($"[{d.OrderId}] Nhà cung cấp chưa trả giá trị xác thực — app tự tính theo công thức từ CSR ({method}).");
        return list;
    }

    /// <summary>
    /// Giải thích vì sao đơn chưa có giá trị xác thực: tóm tắt đơn, phương thức đang đặt và nguyên nhân.
    /// </summary>
    private static string GiaiThichThieuDcv(OrderDetail d, OrderState st)
    {
        var b = new System.Text.StringBuilder();
        var phuongThuc = !string.IsNullOrWhiteSpace(d.DcvMethod) ? d.DcvMethod : st.DcvMethod;
        var laWildcard = DcvCalculator.IsWildcard(d.AllDomains.ToList());
        b.Append("Chưa có giá trị xác thực cho ").Append(d.Domain).Append('.').Append('\n');
        b.Append("Đơn ").Append(d.OrderId).Append(" · ").Append(d.Product?.Name ?? "")
         .Append(" · trạng thái ").Append(string.IsNullOrWhiteSpace(d.StatusDescription)
            ? d.Status : d.Status + " — " + d.StatusDescription).Append('\n');
        b.Append("Phương thức đang đặt: ").Append(string.IsNullOrWhiteSpace(phuongThuc) ? "(chưa rõ)" : phuongThuc);
        if (!string.IsNullOrWhiteSpace(d.ApproverEmail)) b.Append(" · email duyệt: ").Append(d.ApproverEmail);
        b.Append('\n');
        // Giải thích lý do
        if (laWildcard && (phuongThuc == "http" || phuongThuc == "https"))
            b.Append("Nguyên nhân: đây là chứng chỉ wildcard mà đơn đang đặt xác thực bằng tệp HTTP — ")
             .Append("nhà cung cấp không cấp giá trị cho cách này nên đơn đứng im.\n");
        else if (phuongThuc == "email")
            b.Append("Đơn dùng xác thực bằng thư, không có tệp/bản ghi để đặt. Kiểm tra hộp thư ")
             .Append(string.IsNullOrWhiteSpace(d.ApproverEmail) ? "quản trị tên miền" : d.ApproverEmail).Append(".\n");
        else if (d.Status is "active" or "issued")
            b.Append("Đơn đã cấp xong nên không còn giá trị xác thực.\n");
        else
            b.Append("Nhà cung cấp chưa trả giá trị; thử lại sau ít phút hoặc đổi phương thức xác thực.\n");
        return b.ToString().TrimEnd();
    }

    /// <summary>
    /// Việc nên làm tiếp khi đơn chưa có giá trị xác thực, kèm lệnh bot tương ứng.
    /// </summary>
    private static string HuongDanThieuDcv(OrderDetail d)
    {
        var laWildcard = DcvCalculator.IsWildcard(d.AllDomains.ToList());
        var phuongThuc = d.DcvMethod;
        if (laWildcard && (phuongThuc == "http" || phuongThuc == "https"))
            return "Cách xử lý: gửi cấp lại bằng CNAME — trong app bấm “Cấp lại” rồi chọn CNAME, hoặc nhắn bot: /caplai " + d.Domain + " dns";
        if (phuongThuc == "email")
            return "Cách xử lý: mở thư xác thực và bấm liên kết chấp thuận, hoặc nhắn bot /guilaiemail để gửi lại thư, hoặc đổi sang CNAME bằng /caplai " + d.Domain + " dns";
        return "Cách xử lý: nhắn bot /kiemtralai " + d.Domain + " để giục nhà cung cấp, hoặc /caplai " + d.Domain + " dns để cấp lại bằng CNAME.";
    }

    /// <summary>
    /// Báo nhà cung cấp kiểm tra lại đơn rồi từng tên miền còn lại. Không gọi lại nếu vừa gọi
    /// trong khoảng tối thiểu đã cấu hình.
    /// </summary>
    private async Task<List<string>> RecheckAllAsync(string orderId, List<string> domains, CancellationToken ct)
    {
        var lines = new List<string>();
        var stt = _state.Current.Get(orderId);
        // At least one minute, even when configured as 0 or less.
        int giaiHan = Math.Max(1, _cfg.Current.Dcv.MinRecheckMinutes);
        if (stt.LastRecheckAt.HasValue)
        {
            var daQua = DateTime.Now - stt.LastRecheckAt.Value;
            if (daQua < TimeSpan.FromMinutes(giaiHan))
            {
                // The remaining minutes are rounded up. Example: limit 10, 3.5 minutes passed → 7.
                var phut = (int)Math.Ceiling((TimeSpan.FromMinutes(giaiHan) - daQua).TotalMinutes);
                lines.Add($"Vừa giục nhà cung cấp lúc {stt.LastRecheckAt:HH:mm}; " +
                          $"chờ thêm {phut} phút nữa rồi thử lại (giới hạn {giaiHan} phút/lần).");
                return lines;
            }
        }
        // The timestamp is saved before the call, so a failing call still counts against the
        // limit.
        stt.LastRecheckAt = DateTime.Now;
        _state.Save();
        try
        {
            var m = await _api.RecheckDomainAsync(orderId, null, ct);
            lines.Add("Đã yêu cầu nhà cung cấp kiểm tra lại đơn. " + m);
        }
        catch (Exception ex)
        {
            lines.Add("Yêu cầu kiểm tra lại lỗi: " + ex.Message);
        }
        // Tên miền chính đã được kiểm tra cùng đơn ở trên — không gửi lại.
        var daXuLy = stt.Domain;
        // The main domain (stt.Domain) was covered by the order-level call. If it was never
        // recorded, no name is excluded. Names differing only in case are sent once.
        foreach (var domain in domains.Where(x => !string.Equals(x, daXuLy, StringComparison.OrdinalIgnoreCase))
                                      .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var m = await _api.RecheckDomainAsync(orderId, domain, ct);
                lines.Add($"{domain}: đã báo kiểm tra lại. {m}".TrimEnd());
            }
            catch (Exception ex)
            {
                // When the recheck for a domain fails, its validation is resent instead.
                try
                {
                    var (ok, ghiChu) = await _api.ResendValidationAsync(orderId, domain, ct);
                    lines.Add($"{domain}: {(ok ? "đã gửi lại xác thực" : "gửi lại xác thực không thành công")}. {ghiChu}".TrimEnd());
                }
                catch (Exception ex2)
                {
                    lines.Add($"{domain}: không báo được kiểm tra lại ({ex.Message}; {ex2.Message}).");
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Đối chiếu giá trị xác thực của đơn (theo phương thức chọn hoặc của đơn) với bản ghi/tệp thực tế.
    /// Không thay đổi gì trên đơn.
    /// </summary>
    public async Task<List<DcvCalculator.KetQuaDoiChieu>> DoiChieuXacThucAsync(string orderId,
        string? phuongThuc = null, CancellationToken ct = default)
    {
        var d = await _api.GetOrderDetailsAsync(orderId, ct);
        var muc = ChuanHoaDcv(!string.IsNullOrWhiteSpace(phuongThuc) ? phuongThuc! : d.DcvMethod);
        // Ưu tiên giá trị máy chủ trả; không có thì lấy trong chi tiết đơn, cuối cùng mới tự tính.
        var actuals = await _api.GetDomainAlternativeAsync(orderId, fresh: false, ct);
        // Values come from the server first (possibly cached), then from the order detail, and are
        // self-computed last.
        if (actuals.Count == 0)
        {
            actuals = d.Dcv;
            if (actuals.Count == 0)
                actuals = SelfComputedChallenges(_state.Current.Get(orderId), d);
        }
        // "email" yields nothing to compare, and an unrecognised method keeps all values.
        var ds = LocTheoPhuongThuc(actuals, muc);
        if (ds.Count == 0)
            return new List<DcvCalculator.KetQuaDoiChieu>();
        Say($"[{orderId}] Đang đối chiếu {ds.Count} giá trị xác thực ({(muc.Length > 0 ? muc : "tất cả")}) với thực tế…");
        return await DcvVerifier.DoiChieuAsync(ds, ct);
    }

    /// <summary>
    /// Chuẩn hóa tên phương thức xác thực về "dns", "http", "email" hoặc "" nếu không rõ.
    /// </summary>
    public static string ChuanHoaDcv(string m)
    {
        m = (m ?? "").Trim().ToLowerInvariant();
        return m switch
        {
            "dns" or "cname" or "dns-txt" or "dns_cname" => "dns",
            "https" or "http" or "file" or "http_csr_hash" or "https_csr_hash" => "http",
            "email" => "email",
            _ => ""
        };
    }

    /// <summary>
    /// An unknown or empty method keeps every value.
    /// </summary>
    private static List<DcvChallenge> LocTheoPhuongThuc(List<DcvChallenge> ds, string muc) => muc switch
    {
        "dns" => ds.Where(x => x.HasDns).ToList(),
        "http" => ds.Where(x => x.HasHttp).ToList(),
        "email" => new List<DcvChallenge>(),   // email duyệt — không có giá trị để đối chiếu
        _ => ds
    };

    /// <summary>
    /// Báo nhà cung cấp kiểm tra lại mọi tên miền của đơn (không sửa giá trị xác thực).
    /// </summary>
    public async Task<DcvActionResult> RecheckAsync(string orderId, CancellationToken ct = default)
    {
        try
        {
            var d = await _api.GetOrderDetailsAsync(orderId, ct);
            var lines = await RecheckAllAsync(orderId, d.AllDomains.ToList(), ct);
            Say($"[{orderId}] Đã báo nhà cung cấp kiểm tra lại {d.AllDomains.Count()} tên miền.");
            return new DcvActionResult(true, string.Join("\n", lines));
        }
        catch (Exception ex)
        {
            return new DcvActionResult(false, "Không báo được kiểm tra lại: " + ex.Message);
        }
    }

    /// <summary>Gửi lại thư xác thực cho một đơn.</summary>
    public async Task<DcvActionResult> ResendEmailAsync(string orderId, CancellationToken ct = default)
    {
        try
        {
            var (ok, ghiChu) = await _api.ResendEmailAsync(orderId, ct);
            return new DcvActionResult(ok, ok ? "Đã gửi lại thư xác thực." : "Không gửi lại được. " + ghiChu);
        }
        catch (Exception ex) { return new DcvActionResult(false, "Lỗi: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    // Xác thực (DCV)
    // ------------------------------------------------------------------

    public Task<DcvActionResult> ValidateAsync(string orderId, CancellationToken ct = default)
        => WithMachineLockAsync(() => ValidateCoreAsync(orderId, ct),
            new DcvActionResult(false, "Tiến trình khác đang xử lý, thử lại sau."));

    /// <summary>
    /// Gets the DCV values and places each one by DNS (Cloudflare) or by file, then verifies it.
    /// Asks the provider to recheck placed names and counts the attempt toward MaxAttempts. The
    /// machine lock is taken by the public callers.
    /// </summary>
    private async Task<DcvActionResult> ValidateCoreAsync(string orderId, CancellationToken ct)
    {
        var st = _state.Current.Get(orderId);
        try
        {
            // Lấy giá trị xác thực: từ máy chủ, rồi từ chi tiết đơn, rồi tự tính, cuối cùng nhờ máy chủ tính từ CSR.
            var challenges = await _api.GetDomainAlternativeAsync(orderId, fresh: false, ct);
            // Value sources in order: server, order detail, self-computed from the CSR, then
            // server-computed from the CSR.
            if (challenges.Count == 0)
            {
                var d = await _api.GetOrderDetailsAsync(orderId, ct);
                challenges = d.Dcv;
                if (challenges.Count == 0)
                    challenges = SelfComputedChallenges(st, d);
                // Server-side calculation is tried only when the order has a CSR.
                if (challenges.Count == 0 && !string.IsNullOrWhiteSpace(d.Csr))
                {
                    try
                    {
                        // A null method lets the server choose.
                        challenges = await _api.GetDcvFromCsrAsync(d.Csr, d.Domain, orderId, string.IsNullOrWhiteSpace(st.DcvMethod) ? null : st.DcvMethod, ct);
                        if (challenges.Count > 0)
                            Say($"[{orderId}] Máy chủ SeldaDex tính giúp giá trị xác thực từ CSR.");
                    }
                    catch (Exception ex) { AppLog.Debug($"[{orderId}] getDcvFromCsr: {ex.Message}", "dcv"); }
                }
                if (challenges.Count == 0)
                {
                    return new DcvActionResult(false, GiaiThichThieuDcv(d, st), HuongDanThieuDcv(d));
                }
            }

            bool okAll = true;
            var lines = new List<string>();
            var manual = new System.Text.StringBuilder();
            var placed = new List<string>();
            var daHuongDan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Phương thức đơn đang dùng — chỉ thử theo kiểu đó.
            var d2 = await _api.GetOrderDetailsAsync(orderId, ct);
            // The order's method takes precedence over local state.
            var phuongThuc = !string.IsNullOrWhiteSpace(d2.DcvMethod) ? d2.DcvMethod : st.DcvMethod;
            var laWildcard = DcvCalculator.IsWildcard(d2.AllDomains.ToList());   // ký tự đại diện → bắt buộc DNS

            // Gom giá trị theo tên miền và chọn đúng loại giá trị cho phương thức.
            foreach (var g in challenges.GroupBy(c => string.IsNullOrWhiteSpace(c.Domain) ? "?" : c.Domain!.ToLowerInvariant()))
            {
                // Values are grouped by lowercase domain; blank domains share the "?" group.
                var domain = g.Key;
                // DNS is required when the method is "dns", when the order has any wildcard, or
                // when this name is a wildcard. Other method names such as "cname" do not force it
                // here.
                var phaiDungDns = phuongThuc.Equals("dns", StringComparison.OrdinalIgnoreCase)
                    || laWildcard || domain.StartsWith("*.");
                // Prefers the value type the mode needs, else takes the group's first value.
                var ch = !phaiDungDns ? (g.FirstOrDefault(c => c.HasHttp) ?? g.First())
                                : (g.FirstOrDefault(c => c.HasDns) ?? g.First());
                if (phaiDungDns && !ch.HasDns)
                {
                    okAll = false;
                    lines.Add($"{domain}: là tên miền wildcard nhưng nhà cung cấp chưa trả giá trị CNAME — gửi cấp lại với phương thức CNAME rồi thử lại.");
                    continue;
                }
                // DNS is also used when the chosen value has no file part.
                if (ch.HasDns && (phaiDungDns || !ch.HasHttp))
                {
                    if (_cfg.Current.Dcv.CloudflareEnabled && !string.IsNullOrWhiteSpace(_cfg.CloudflareToken))
                    {
                        var ok = await _cloudflare.UpsertRecordAsync(ch, ct);
                        lines.Add($"{domain}: {ok.Message}");
                        if (ok.Success)
                        {
                            st.CloudflareRecordId = ok.Detail ?? "";   // nhớ để dọn khi cấp lại
                            var v = await _cloudflare.VerifyRecordAsync(ch, ct);
                            lines.Add($"{domain}: {v.Message}");
                            // Only verified records count as placed and are sent for recheck.
                            if (!v.Success) continue;
                            placed.Add(domain);
                            continue;
                        }
                        // Falls through to the continue after the else, which skips the file path.
                        okAll = false;
                        ThemHuongDan(manual, daHuongDan, ManualDnsText(ch), ch);
                    }
                    else
                    {
                        okAll = false;
                        ThemHuongDan(manual, daHuongDan, ManualDnsText(ch), ch);
                        lines.Add($"{domain}: cần tạo bản ghi DNS thủ công (chưa bật Cloudflare).");
                    }
                    continue;
                }
                if (ch.HasHttp)
                {
                    // The file is written and then fetched over HTTP; only a passing self-test
                    // counts as placed.
                    var placeRes = _httpDcv.PlaceFile(domain, ch);
                    lines.Add($"{domain}: {placeRes.Message}");
                    if (placeRes.Success)
                    {
                        var tuKiem = await _httpDcv.SelfTestAsync(domain, ch, ct);
                        lines.Add($"{domain}: {tuKiem.Message}");
                        if (tuKiem.Success) placed.Add(domain);
                        else { okAll = false; ThemHuongDan(manual, daHuongDan, ManualHttpText(ch, domain), ch); }
                    }
                    else { okAll = false; ThemHuongDan(manual, daHuongDan, ManualHttpText(ch, domain), ch); }
                }
                else
                {
                    okAll = false;
                    lines.Add($"{domain}: không có giá trị xác thực tự động được (có thể dùng email).");
                }
            }

            // Đặt xong giá trị xác thực thì tự báo kiểm tra cho các tên miền đã đặt.
            lines.AddRange(await RecheckAllAsync(orderId, placed, ct));

            st.LastDcvAt = DateTime.Now;
            // Counted on every call. In the daily run the threshold notice fires only once,
            // because orders already flagged NeedsManualDcv only get rechecks.
            st.DcvAttempts++;
            if (!okAll && st.DcvAttempts >= _cfg.Current.Dcv.MaxAttempts)
            {
                st.NeedsManualDcv = true;
                st.ManualInstructions = manual.ToString().Trim();
                await _telegram.NotifyAsync("Cần tự xác thực " + st.Domain, $"Đơn {orderId} không tự xác thực được sau {st.DcvAttempts} lần.\n\n{st.ManualInstructions}", false, ct);
            }
            else if (okAll)
            {
                st.NeedsManualDcv = false;
                st.ManualInstructions = "";
            }
            else if (manual.Length > 0)
            {
                // Chưa tới ngưỡng nhưng vẫn lưu hướng dẫn để giao diện hiển thị.
                st.ManualInstructions = manual.ToString().Trim();
            }
            _state.Save();

            var summary = string.Join("\n", lines);
            Say($"[{orderId}] Xác thực: " + (okAll ? "đã đặt xong giá trị xác thực" : "cần xử lý thêm"));
            // Detail carries the saved manual instructions for the UI.
            return new DcvActionResult(okAll, summary, st.ManualInstructions);
        }
        catch (Exception ex)
        {
            st.LastError = ex.Message;
            _state.Save();
            return new DcvActionResult(false, "Xác thực thất bại: " + ex.Message);
        }
    }

    private static string ManualHttpText(DcvChallenge ch, string domain)
        => $"[{domain}] Tạo file: .well-known/pki-validation/{ch.FileName}\n" +
           $"Nội dung:\n{ch.FileContent}\n" +
           (string.IsNullOrWhiteSpace(ch.Link) ? "" : $"Kiểm tra bằng: {ch.Link}\n");

    /// <summary>Không ghi trùng cùng một hướng dẫn cho cùng một giá trị.</summary>
    private static void ThemHuongDan(System.Text.StringBuilder manual, HashSet<string> da, string text, DcvChallenge ch)
    {
        // Keyed by type, name and value, so several names that share one value get a single
        // instruction.
        var khoa = (ch.HasDns ? "dns|" + ch.DnsName + "|" + ch.DnsValue
                              : "http|" + ch.FileName + "|" + ch.FileContent);
        if (!da.Add(khoa)) return;
        manual.AppendLine(text);
    }

    private static string ManualDnsText(DcvChallenge ch)
        => $"[{ch.Domain}] Tạo bản ghi {ch.DnsType}:\n" +
           $"  Tên: {ch.DnsName}\n  Giá trị: {ch.DnsValue}\n" +
           (string.IsNullOrWhiteSpace(ch.DnsRecord) ? "" : $"  (nguyên văn: {ch.DnsRecord})\n");

    // ------------------------------------------------------------------
    // Lượt kiểm tra hàng ngày (dùng chung cho Service và nút "Chạy một lượt")
    // ------------------------------------------------------------------

    public Task RunDailyAsync(CancellationToken ct = default)
        => WithMachineLockAsync<object?>(async () => { await RunDailyCoreAsync(ct); return null; }, null, 60);

    /// <summary>Kiểm tra định kỳ chuỗi tương thích cho thiết bị cũ và báo kết quả.</summary>
    public async Task CompatPeriodicAsync(CancellationToken ct = default)
    {
        try
        {
            var lines = await CompatChain.PeriodicAsync(ct);
            foreach (var line in lines)
            {
                Say(line);
                AppLog.Info(line, "rootca");
                // A line containing "CHƯA" is sent as a failure notice.
                await _telegram.NotifyAsync("Chuỗi tương thích thiết bị cũ", line, !line.Contains("CHƯA"), ct);
            }
        }
        catch (Exception ex) { AppLog.Error("Kiểm chuỗi tương thích định kỳ lỗi", ex, "rootca"); }
    }

    /// <summary>
    /// Daily pass: a compat-chain check and a full refresh, then per order DCV, reissue, install
    /// and term expiry. Its public wrapper waits only 60 seconds for the machine lock.
    /// </summary>
    private async Task RunDailyCoreAsync(CancellationToken ct)
    {
        Say("Bắt đầu kiểm tra hàng ngày…");
        await CompatPeriodicAsync(ct);
        // RefreshAsync takes _busy, not the machine mutex, so calling it here does not block on
        // the lock already held.
        await RefreshAsync(ct);
        var cfg = _cfg.Current;
        // Ignored orders are skipped. ToList takes a copy, so changes to _items during the loop do
        // not affect it.
        foreach (var item in _items.Where(i => !i.Ignored).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var st = _state.Current.Get(item.OrderId);
            try
            {
                var d = await _api.GetOrderDetailsAsync(item.OrderId, ct);
                // A full fill with local reads, because the checks below need OnThisServer and
                // Install.
                FillFromDetail(item, d);

                // Đơn không có trên máy này thì bỏ qua.
                if (!item.OnThisServer && item.Install == InstallState.NotOnThisServer) continue;

                // 1) Đơn còn đang chờ xác thực — chờ đủ khoảng RecheckIntervalMinutes giữa hai lần.
                if (d.Status is "processing" or "pending" or "new" && cfg.Dcv.Enabled)
                {
                    // Waits RecheckIntervalMinutes between DCV passes for the same order.
                    if (st.LastDcvAt.HasValue && (DateTime.Now - st.LastDcvAt.Value).TotalMinutes < cfg.Dcv.RecheckIntervalMinutes)
                        continue;
                    if (!st.NeedsManualDcv)
                    {
                        await ValidateCoreAsync(item.OrderId, ct);
                        continue;
                    }
                    // Đơn đã cần tự xác thực: chỉ báo kiểm tra lại, không đụng giá trị xác thực.
                    foreach (var line in await RecheckAllAsync(item.OrderId, d.AllDomains.ToList(), ct))
                        AppLog.Debug($"[{item.OrderId}] {line}", "engine");
                    st.LastDcvAt = DateTime.Now;
                    _state.Save();
                    continue;
                }

                // 2) Cấp lại khi tới hạn (đơn active); không cấp lại nếu vừa cấp trong 12 giờ.
                if (cfg.Cert.AutoReissue && d.Status == "active" && DueForReissue(d, st, out var why))
                {
                    // Even when a reissue is due, none is sent within 12 hours of the last one.
                    // The order then falls through to the install and expiry steps.
                    if (!(st.LastReissueAt.HasValue && (DateTime.Now - st.LastReissueAt.Value).TotalHours < 12))
                    {
                        Say($"[{item.OrderId}] Cấp lại vì {why}.");
                        await ReissueCoreAsync(item.OrderId, null, null, null, ct);
                        continue;
                    }
                }

                // 3) Có chứng chỉ mà chưa cài hoặc đã cũ → cài (khi bật tự động cài).
                if (cfg.Cert.AutoInstall && item.Install is InstallState.Outdated or InstallState.Missing
                    && !string.IsNullOrWhiteSpace(d.Crt))
                {
                    // Only orders that have a certificate reach here; Outdated or Missing triggers
                    // an install.
                    await InstallCoreAsync(item.OrderId, ct);
                }

                // 4) Kỳ hạn đơn sắp hết.
                await HandleOrderExpiryAsync(item, d, st, ct);
            }
            catch (Exception ex)
            {
                st.LastError = ex.Message;
                _state.Save();
                AppLog.Error($"[{item.OrderId}] Lỗi khi xử lý hàng ngày", ex, "engine");
            }
        }

        AppLog.Cleanup();
        CertTools.CleanupBackups(cfg.Cert.BackupKeepDays);
        _state.Current.LastDailyRun = DateTime.Now;
        _state.Save();
        Say("Đã xong kiểm tra hàng ngày.");
        ItemsChanged?.Invoke();
    }

    /// <summary>
    /// Kỳ hạn đơn sắp hết: chỉ báo (RenewMode.Notify), hoặc tự gia hạn + thanh toán bằng số dư khi giá
    /// nằm trong hạn mức từng đơn và hạn mức tháng; mỗi kỳ hạn chỉ xử lý một lần.
    /// </summary>
    private async Task HandleOrderExpiryAsync(AgentItem item, OrderDetail d, OrderState st, CancellationToken ct)
    {
        var gioiHan = _cfg.Current.Renew;
        if (!d.OrderValidTill.HasValue) return;
        // Whole days left on the order term; negative after expiry.
        var cach = (int)Math.Floor((d.OrderValidTill.Value.Date - DateTime.Today).TotalDays);
        // The window runs from DaysBefore days before expiry to 30 days after it.
        if (cach > gioiHan.DaysBefore || cach < -30) return;
        // Keyed by the term's end date, so each term is handled once and a renewed term gets a new
        // tag.
        var tag = d.OrderValidTill.Value.ToString("yyyy-MM-dd");

        if (gioiHan.Mode == RenewMode.Notify)
        {
            if (st.RenewNotifiedFor == tag) return;
            await _telegram.NotifyAsync(
                "Kỳ hạn đơn sắp hết: " + d.Domain,
                $"Đơn {d.OrderId} hết hạn ngày {d.OrderValidTill:dd/MM/yyyy} (còn {cach} ngày).\n" +
                "Vào giao diện SeldaDex Agent để gia hạn, hoặc bật chế độ tự gia hạn trong Cấu hình.",
                false, ct);
            st.RenewNotifiedFor = tag;
            _state.Save();
            return;
        }

        // RenewMode.Auto — kiểm tra hạn mức trước mỗi lần trừ tiền
        if (st.RenewNotifiedFor == tag) return;
        var month = DateTime.Today.ToString("yyyy-MM");
        // Monthly spend resets when the calendar month changes.
        if (_state.Current.RenewMonth != month) { _state.Current.RenewMonth = month; _state.Current.RenewSpentThisMonth = 0; }
        // The price comes from the cached summary; otherwise it is looked up in the full order
        // list.
        var price = _kho.Lay(d.OrderId)?.Tom?.Price ?? 0L;
        if (price <= 0)
        {
            try
            {
                price = (await _api.GetOrdersAsync(ct: ct)).FirstOrDefault(o => o.OrderId == d.OrderId)?.Price ?? 0;
            }
            catch (Exception ex) { AppLog.Debug($"[{d.OrderId}] không lấy được giá: {ex.Message}", "engine"); }
        }
        // MaxAmountVnd ≤ 0 disables auto-renewal. Example: monthly cap 500000, spent 400000, price
        // 150000 → 550000 exceeds the cap, so renewal is left to the user.
        bool quaHan = gioiHan.MaxAmountVnd <= 0 || price > gioiHan.MaxAmountVnd
            || (gioiHan.MaxMonthlyVnd > 0 && _state.Current.RenewSpentThisMonth + price > gioiHan.MaxMonthlyVnd);
        if (price <= 0 || quaHan)
        {
            if (st.RenewNotifiedFor == tag) return;
            var lyDo = price <= 0 ? "không đọc được giá nên không tự trừ tiền" : $"giá {price:N0}đ vượt hạn mức tự gia hạn";
            await _telegram.NotifyAsync("Cần gia hạn thủ công: " + d.Domain,
                $"Đơn {d.OrderId} hết hạn {d.OrderValidTill:dd/MM/yyyy}. Lý do: {lyDo}.", false, ct);
            st.RenewNotifiedFor = tag;
            _state.Save();
            return;
        }

        OrderDetail? donMoi = null;
        try
        {
            var years = Math.Max(1, d.PeriodMonths / 12);
            // Years are months / 12, floored, with a minimum of 1: 6 → 1, 18 → 1, 24 → 2. DCV is
            // "dns" only when local state says so; otherwise "http".
            donMoi = await _api.RenewOrderAsync(d.OrderId, years,
                st.DcvMethod == "dns" ? "dns" : "http", ct);
            await _api.PayOrderAsync(donMoi.OrderId, ct);
            // Spend is counted only after the payment succeeds.
            _state.Current.RenewSpentThisMonth += price;
            st.RenewNotifiedFor = tag;
            _state.Save();
            await _telegram.NotifyAsync("Đã tạo đơn gia hạn " + d.Domain,
                $"Đơn cũ {d.OrderId} → đơn mới {donMoi.OrderId}, đã thanh toán bằng số dư.", true, ct);
            // Validation runs on the new order, not the old one.
            await ValidateCoreAsync(donMoi.OrderId, ct);
        }
        catch (Exception ex)
        {
            // Đơn gia hạn đã tạo (vd. trả tiền lỗi): không tạo thêm đơn ở lần chạy sau.
            if (donMoi != null) { st.RenewNotifiedFor = tag; _state.Save(); }
            await _telegram.NotifyAsync("Gia hạn tự động thất bại: " + d.Domain, (donMoi != null ? $"Đã tạo đơn gia hạn {donMoi.OrderId} nhưng chưa thanh toán được: " : "") + ex.Message, false, ct);
            AppLog.Error($"[{d.OrderId}] Gia hạn tự động thất bại", ex, "engine");
        }
    }

    // ------------------------------------------------------------------
    // Kiểm tra TLS
    // ------------------------------------------------------------------

    public async Task<List<TlsTestResult>> TestAsync(string orderId, CancellationToken ct = default)
    {
        var d = await _api.GetOrderDetailsAsync(orderId, ct);
        // At most the first ten domains are tested.
        var hosts = d.AllDomains.Take(10).ToList();
        if (hosts.Count == 0) return new List<TlsTestResult>();
        Say($"[{orderId}] Đang kiểm tra TLS cho {hosts.Count} tên miền…");
        return await TlsTester.TestManyAsync(hosts, 443, ct);
    }

    // ------------------------------------------------------------------
    // Mua chứng chỉ mới: tạo đơn, thanh toán, kích hoạt bằng CSR rồi đặt giá trị xác thực.
    // ------------------------------------------------------------------
    public Task<(bool ok, string orderId, string message)> PurchaseAsync(
        PurchaseRequest req, CancellationToken ct = default)
        => WithMachineLockAsync<(bool ok, string orderId, string message)>(() => PurchaseCoreAsync(req, ct), (false, "", "Tiến trình khác đang xử lý, thử lại sau."));

    private async Task<(bool ok, string orderId, string message)> PurchaseCoreAsync(
        PurchaseRequest req, CancellationToken ct)
    {
        var steps = new List<string>();
        var orderId = "";
        try
        {
            if (req.Product == null) return (false, "", "Chưa chọn sản phẩm.");
            if (string.IsNullOrWhiteSpace(req.Domain)) return (false, "", "Chưa nhập tên miền.");

            // Sản phẩm cần hồ sơ doanh nghiệp: kiểm tra đủ thông tin trước khi tạo đơn.
            if (req.Product.NeedsOrganization && req.ActivateNow)
            {
                // The organisation name falls back to the request's name, then to the admin
                // contact's organisation, before the missing fields are checked.
                if (string.IsNullOrWhiteSpace(req.Organization.Name))
                    req.Organization.Name = string.IsNullOrWhiteSpace(req.OrganizationName) ? req.Admin.Organization : req.OrganizationName;
                var thieu = req.Organization.Missing;
                if (thieu.Count > 0)
                    return (false, "", "Sản phẩm " + req.Product.Validation.ToUpperInvariant()
                        + " cần hồ sơ doanh nghiệp. Còn thiếu: " + string.Join(", ", thieu) + ".");
            }

            // Chứng chỉ wildcard không xác thực được bằng tệp HTTP — mua sẵn với CNAME.
            var sanMua = new List<string>(req.San) { req.Domain };
            // The main domain is included in the check, and the product itself may be a wildcard
            // product.
            if ((DcvCalculator.IsWildcard(sanMua) || req.Product.IsWildcard)
                && req.DcvMethod is "http" or "https")
            {
                req.DcvMethod = "dns";
                steps.Add("chuyển xác thực sang CNAME vì là chứng chỉ wildcard");
            }

            Say($"Đang tạo đơn {req.Product.Name} cho {req.Domain} ({req.PeriodYears} năm)…");
            orderId = await _api.CreateOrderAsync(req, ct);
            steps.Add("đã tạo đơn " + orderId);

            // Thanh toán từ số dư TRƯỚC khi kích hoạt
            if (req.PayFromBalance)
            {
                // Payment happens before activation. A failed payment is recorded but does not
                // stop the flow.
                try { var pay = await _api.PayOrderAsync(orderId, ct); steps.Add("đã thanh toán bằng số dư" + (string.IsNullOrWhiteSpace(pay) ? "" : ": " + pay)); }
                catch (Exception ex) { steps.Add("chưa thanh toán được: " + ex.Message); }
            }

            if (!req.ActivateNow)
            {
                // Mua về kho — xử lý dần sau, không bắt gửi CSR/xác thực ngay
                await RefreshAsync(ct);
                return (true, orderId, string.Join("; ", steps));
            }

            // CSR dán vào = người dùng tự giữ khóa riêng — không sinh khóa mới trên máy.
            if (!string.IsNullOrWhiteSpace(req.Csr))
            {
                var csrDung = req.Csr.Trim();
                // Only the PEM header text is checked; otherwise the CSR is sent as pasted.
                if (!csrDung.Contains("BEGIN CERTIFICATE REQUEST"))
                    return (false, orderId, "CSR bạn dán không đúng định dạng PEM (phải có dòng BEGIN CERTIFICATE REQUEST). (đã làm: " + string.Join("; ", steps) + ")");
                steps.Add("dùng CSR do bạn cung cấp (khóa riêng do bạn giữ)");
                await _api.ActivateOrderAsync(orderId, csrDung, req, ct);
                steps.Add("đã gửi kích hoạt tới nhà cung cấp (xác thực " + req.DcvMethod + ")");
                var stp = _state.Current.Get(orderId);
                // LastCsrPem lets SelfComputedChallenges hash the pasted CSR.
                stp.Domain = req.Domain; stp.DcvMethod = req.DcvMethod; stp.LastCsrPem = csrDung; stp.DcvAttempts = 0;
                _state.Save();
                var vp = await ValidateCoreAsync(orderId, ct);
                steps.Add(vp.Success ? "đã đặt giá trị xác thực" : "cần xử lý xác thực: " + vp.Message);
                await RefreshAsync(ct);
                return (true, orderId, string.Join("; ", steps));
            }

            // Mặc định: app tự sinh CSR + khóa riêng; thông tin trong yêu cầu ưu tiên hơn cấu hình.
            var c = _cfg.Current.Cert.Csr;
            var gen = CsrFactory.Create(req.Domain, req.San, _cfg.Current.Cert.KeySize,
                !string.IsNullOrWhiteSpace(req.OrganizationName) ? req.OrganizationName : c.Organization,
                !string.IsNullOrWhiteSpace(req.Organization.Division) ? req.Organization.Division : c.Department,
                !string.IsNullOrWhiteSpace(req.Admin.City) ? req.Admin.City : c.Locality,
                !string.IsNullOrWhiteSpace(req.Admin.Region) ? req.Admin.Region : c.State,
                !string.IsNullOrWhiteSpace(req.Admin.Country) ? req.Admin.Country : c.Country,
                !string.IsNullOrWhiteSpace(req.Admin.Email) ? req.Admin.Email : c.Email);
            steps.Add("đã sinh CSR + khóa riêng tại máy chủ");
            await _api.ActivateOrderAsync(orderId, gen.CsrPem, req, ct);
            steps.Add("đã gửi kích hoạt tới nhà cung cấp (xác thực " + req.DcvMethod + ")");
            var st = _state.Current.Get(orderId);
            st.Domain = req.Domain; st.DcvMethod = req.DcvMethod; st.DcvAttempts = 0;
            _state.Save();

            var dcv = await ValidateCoreAsync(orderId, ct);
            steps.Add(dcv.Success ? "đã đặt giá trị xác thực" : "cần xử lý xác thực: " + dcv.Message);
            await _telegram.NotifyAsync("Đã mua chứng chỉ " + req.Domain,
                $"Đơn {orderId} · {req.Product.Name} · {req.PeriodYears} năm" + "\n" + string.Join("\n", steps), true, ct);
            await RefreshAsync(ct);
            return (true, orderId, string.Join("; ", steps));
        }
        catch (Exception ex)
        {
            AppLog.Error("Mua chứng chỉ thất bại", ex, "engine");
            // orderId is returned even on failure, so an order that was already created can still
            // be found.
            return (false, orderId, ex.Message + (steps.Count > 0 ? " (đã làm: " + string.Join("; ", steps) + ")" : ""));
        }
    }

    public Task<List<ProductOffer>> GetProductsAsync(CancellationToken ct = default)
        => _api.GetProductsAsync(ct);

    /// <summary>
    /// Có cần cấp lại lúc này không: đã tới ngày cấp lại do nhà cung cấp ấn định; đã đủ chu kỳ
    /// cấp lại định kỳ; hoặc chứng chỉ còn ít ngày hơn ngưỡng (ưu tiên lịch riêng của đơn).
    /// </summary>
    public bool DueForReissue(OrderDetail d, OrderState st, out string why)
    {
        why = "";
        var cfg = _cfg.Current.Cert;

        // Checks run in order: provider date, periodic cycle, days-before threshold. The first hit
        // wins.
        if (d.NextReissueDates.Count > 0)
        {
            var nearest = d.NextReissueDates.Min();
            if (nearest.Date <= DateTime.Today)
            {
                why = "đã tới ngày cấp lại do nhà cung cấp ấn định (" + nearest.ToString("dd/MM/yyyy") + ")";
                return true;
            }
        }

        // A per-order override > 0 wins. Otherwise the global cycle applies only in EveryNDays
        // mode. 0 disables the cycle.
        var chuKy = st.ReissueEveryDaysOverride > 0 ? st.ReissueEveryDaysOverride
            : cfg.ReissueMode == ReissueMode.EveryNDays ? cfg.ReissueEveryDays : 0;
        if (chuKy > 0)
        {
            // The cycle counts from the installed certificate's start date, else from the order's.
            var goc = st.CurrentCertFrom ?? d.ValidFrom;
            if (goc.HasValue && (DateTime.Today - goc.Value.Date).TotalDays >= chuKy)
            {
                why = $"đã {(DateTime.Today - goc.Value.Date).TotalDays:0} ngày kể từ lần cấp gần nhất (chu kỳ {chuKy} ngày)";
                return true;
            }
        }

        var ngayTruoc = st.ReissueDaysBeforeOverride > 0 ? st.ReissueDaysBeforeOverride : cfg.ReissueDaysBefore;
        if (d.ValidTill.HasValue)
        {
            // Example: 29 days left with a threshold of 30 → due.
            var conNgay = (int)Math.Floor((d.ValidTill.Value.Date - DateTime.Today).TotalDays);
            if (conNgay <= ngayTruoc)
            {
                why = $"chứng chỉ còn {conNgay} ngày (ngưỡng {ngayTruoc} ngày)";
                return true;
            }
        }
        return false;
    }

    /// <summary>Đặt lịch cấp lại riêng cho một đơn: số ngày trước hết hạn và chu kỳ cấp lại (0 = theo cấu hình chung).</summary>
    public void SetReissueSchedule(string orderId, int daysBefore, int everyDays)
    {
        var st = _state.Current.Get(orderId);
        // Negative values clamp to 0, which means the global setting is used.
        st.ReissueDaysBeforeOverride = Math.Max(0, daysBefore);
        st.ReissueEveryDaysOverride = Math.Max(0, everyDays);
        _state.Save();
        AppLog.Info($"[{orderId}] Lịch cấp lại riêng: trước hạn {daysBefore} ngày, định kỳ {everyDays} ngày.", "engine");
    }

    /// <summary>Hướng dẫn xác thực thủ công đã lưu của đơn.</summary>
    public string TrangThaiDon(string orderId) => _state.Current.Get(orderId).ManualInstructions;

    public void SetIgnored(string orderId, bool ignored)
    {
        _state.Current.Get(orderId).Ignored = ignored;
        _state.Save();
        // Updates the visible row too, so the UI reflects the change without a refresh.
        var it = _items.FirstOrDefault(i => i.OrderId == orderId);
        if (it != null) it.Ignored = ignored;
        ItemsChanged?.Invoke();
    }

    public void Dispose()
    {
        // Errors closing the store are logged so the API client and the semaphore still get
        // disposed.
        try { _kho.Dispose(); } catch (Exception ex) { AppLog.Debug("Đóng kho dữ liệu: " + ex.Message, "engine"); }
        _api.Dispose();
        _busy.Dispose();
    }
}
