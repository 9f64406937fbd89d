using System.Text;
using System.Text.Json;
using CyreLor.Core.Api;

namespace CyreLor.Core.State;

/// <summary>
/// Kho dữ liệu đơn đã nhớ (tóm tắt, chi tiết, bản cấp, tên khách, thứ tự danh sách, lần quét):
/// các tệp JSON trong thư mục cache dưới <see cref="AppPaths.RootDir"/>, mỗi đơn một tệp,
/// để giao diện và dịch vụ cùng mở được.
/// </summary>
public sealed class KhoDuLieu : IDisposable
{
    private sealed class Chung
    {
        public DateTime? QuetLuc { get; set; }
        public List<string> ThuTu { get; set; } = new();
        public Dictionary<int, string> TenKhach { get; set; } = new();
    }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };
    private readonly object _lock = new();
    private readonly string _dir;

    public KhoDuLieu(string? dir = null)
    {
        _dir = dir ?? Path.Combine(AppPaths.RootDir, "cache");
        Directory.CreateDirectory(Path.Combine(_dir, "don"));
        Directory.CreateDirectory(Path.Combine(_dir, "bancap"));
    }

    private string TepDon(string id) => Path.Combine(_dir, "don", Ten(id) + ".json");
    private string TepBanCap(string id) => Path.Combine(_dir, "bancap", Ten(id) + ".json");
    private string TepChung => Path.Combine(_dir, "chung.json");
    /// <summary>
    /// Invalid file-name characters become '_', so ids differing only there share a file. A null id
    /// maps to ".json".
    /// </summary>
    private static string Ten(string id) => string.Concat((id ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private T? Doc<T>(string file) where T : class
    {
        // Up to nine IOExceptions are retried 50 ms apart. A tenth, a missing file or unparsable
        // JSON all yield null.
        for (int lan = 1; ; lan++)
        {
            try { return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file, Encoding.UTF8), Opts) : null; }
            catch (IOException) when (lan < 10) { Thread.Sleep(50); }   // giao diện/dịch vụ kia đang ghi tệp này
            catch (Exception ex) { AppLog.Debug($"Bỏ qua tệp đệm hỏng {file}: {ex.Message}", "cache"); return null; }
        }
    }

    private static void Ghi(string file, object value)
    {
        // A unique temp name keeps concurrent writers apart. The temp file is removed even when
        // the copy fails.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opts), Encoding.UTF8);
        try { File.Copy(tmp, file, overwrite: true); }
        finally { File.Delete(tmp); }
    }

    private void SuaChung(Action<Chung> sua)
    {
        // Serialises read-modify-write within this instance only.
        lock (_lock)
        {
            var c = Doc<Chung>(TepChung) ?? new Chung();
            sua(c);
            Ghi(TepChung, c);
        }
    }

    /// <summary>Mốc thay đổi của một tóm tắt: đổi thì chi tiết đã nhớ không còn đúng.</summary>
    private static string Moc(OrderSummary o) =>
        $"{o.Status}|{o.DateModify:o}|{o.ValidTill:o}|{o.OrderValidTill:o}|{o.ReissuePending}|{string.Join(",", o.San)}";

    /// <summary>Các đơn đã nhớ (có tóm tắt), theo thứ tự danh sách lần gần nhất.</summary>
    public List<DonDaNho> LayTatCa()
    {
        lock (_lock)
        {
            var thuTu = Doc<Chung>(TepChung)?.ThuTu ?? new List<string>();
            var tatCa = Directory.GetFiles(Path.Combine(_dir, "don"), "*.json")
                .Select(f => Doc<DonDaNho>(f)).Where(d => d?.Tom != null).Select(d => d!).ToList();
            // Ids absent from the saved order sort last and keep file enumeration order among
            // themselves.
            return tatCa.OrderBy(d => { var i = thuTu.IndexOf(d.Tom!.OrderId); return i < 0 ? int.MaxValue : i; }).ToList();
        }
    }

    public DonDaNho? Lay(string id) { lock (_lock) return Doc<DonDaNho>(TepDon(id)); }

    public DateTime? QuetLuc { get { lock (_lock) return Doc<Chung>(TepChung)?.QuetLuc; } }

    public Dictionary<int, string> LayTenKhach() { lock (_lock) return Doc<Chung>(TepChung)?.TenKhach ?? new Dictionary<int, string>(); }

    public void GhiTenKhach(Dictionary<int, string> ten) => SuaChung(c => c.TenKhach = new Dictionary<int, string>(ten));

    public void GhiTom(OrderSummary o)
    {
        lock (_lock)
        {
            var d = Doc<DonDaNho>(TepDon(o.OrderId)) ?? new DonDaNho();
            d.Tom = o;   // mốc đổi chỉ đặt khi ghi chi tiết: đơn đổi mà chưa tải lại chi tiết vẫn là đã đổi
            d.LuuLuc = DateTime.Now;
            Ghi(TepDon(o.OrderId), d);
        }
    }

    public void GhiChiTiet(string id, OrderDetail chiTiet, OrderSummary? tom)
    {
        lock (_lock)
        {
            var d = Doc<DonDaNho>(TepDon(id)) ?? new DonDaNho();
            d.ChiTiet = chiTiet;
            // The stamp changes only together with a summary. Without one the old stamp stays.
            if (tom != null) { d.Tom = tom; d.MocDoi = Moc(tom); }
            d.LuuLuc = DateTime.Now;
            Ghi(TepDon(id), d);
        }
    }

    /// <summary>Tóm tắt mới khác mốc đã nhớ (hoặc chưa nhớ đơn này).</summary>
    public bool DaDoi(OrderSummary o) => Lay(o.OrderId)?.MocDoi != Moc(o);

    /// <summary>Ghi thứ tự danh sách và coi như vừa quét xong.</summary>
    public void GhiThuTu(IEnumerable<string> ids)
    {
        // Materialised before the lock is taken, so a lazy sequence does not run inside it.
        var ds = ids.ToList();
        SuaChung(c => { c.ThuTu = ds; c.QuetLuc = DateTime.Now; });
    }

    /// <summary>Bỏ các đơn không còn trong danh sách.</summary>
    public void DonDep(IEnumerable<string> conLai)
    {
        lock (_lock)
        {
            // Kept ids go through the same file-name mapping and are compared case-insensitively
            // with file names.
            var giu = new HashSet<string>(conLai.Select(Ten), StringComparer.OrdinalIgnoreCase);
            foreach (var sub in new[] { "don", "bancap" })
                foreach (var f in Directory.GetFiles(Path.Combine(_dir, sub), "*.json"))
                    if (!giu.Contains(Path.GetFileNameWithoutExtension(f))) File.Delete(f);
        }
    }

    public void XoaHet()
    {
        lock (_lock)
        {
            foreach (var sub in new[] { "don", "bancap" })
                foreach (var f in Directory.GetFiles(Path.Combine(_dir, sub))) File.Delete(f);
            if (File.Exists(TepChung)) File.Delete(TepChung);
        }
    }

    public List<CertVersion> LayBanCap(string id) { lock (_lock) return Doc<List<CertVersion>>(TepBanCap(id)) ?? new List<CertVersion>(); }

    public void GhiBanCap(string id, List<CertVersion> ds) { lock (_lock) Ghi(TepBanCap(id), ds); }

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
