namespace CyreLor.Core.Certificates;

/// <summary>Bộ dữ liệu CA tương thích: root và chứng chỉ cross-sign.</summary>
public sealed record CompatSet(
    string Name, string RootCn,
    string RootSha1, string RootSha256, string RootDer,
    string CrossSha1, string CrossSha256, string CrossDer);

/// <summary>Trạng thái chuỗi tương thích đã áp dụng, dùng để gỡ lại chính xác.</summary>
public sealed class CompatChainState
{
    public bool Applied { get; set; }
    public DateTime? AppliedAt { get; set; }
    /// <summary>
    /// These lists start empty rather than null, so a fresh state can be enumerated without null
    /// checks.
    /// </summary>
    public List<string> Hosts { get; set; } = new();
    public List<string> AddedCross { get; set; } = new();
    public List<string> AddedDisallowed { get; set; } = new();
    public bool PendingReboot { get; set; }
    public int? PrevAutoUpdate { get; set; }
    /// <summary>
    /// Tells a saved null PrevAutoUpdate apart from a value that was never recorded.
    /// </summary>
    public bool PrevAutoUpdateSaved { get; set; }
    public bool AddedAaa { get; set; }
    public string LastExternalCheck { get; set; } = "";
    public DateTime? LastExpiryWarn { get; set; }
}
