namespace CyreLor.Core.Engine;

/// <summary>Một dòng trong danh sách đơn: tóm tắt + chi tiết đơn và tình trạng cài trên máy này.</summary>
public sealed class AgentItem
{
    public string OrderId { get; set; } = "";
    public int Order { get; set; }
    public string Domain { get; set; } = "";
    /// <summary>Mọi tên của đơn, tên miền chính đứng đầu (<c>san</c> của API không kèm tên chính).</summary>
    public List<string> San
    {
        // Rebuilt on every read, so adding to the returned list never changes the item. Blank
        // names are dropped and names differing only in case keep their first form, so Domain
        // stays first: Domain "a.com" with _san ["A.COM", "b.com", ""] gives ["a.com", "b.com"].
        get => new[] { Domain }.Concat(_san).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Null becomes an empty list, so the getter never sees null.
        set => _san = value ?? new();
    }
    private List<string> _san = new();
    public string ProductName { get; set; } = "";
    public string Brand { get; set; } = "";
    public int Customer { get; set; }
    public string CustomerName { get; set; } = "";

    /// <summary>Mã trạng thái của API (active, processing, …).</summary>
    public string Status { get; set; } = "";
    public DateTime? ValidTill { get; set; }
    public DateTime? OrderValidTill { get; set; }
    /// <summary>Số ngày tới hạn chứng chỉ; âm là đã hết hạn.</summary>
    public int? DaysLeft { get; set; }
    public DateTime? NextReissue { get; set; }
    public bool ReissuePending { get; set; }
    public DateTime? ReissueSince { get; set; }
    public bool DaCoChiTiet { get; set; }

    public bool Ignored { get; set; }
    public bool NeedsManualDcv { get; set; }
    public string ManualInstructions { get; set; } = "";
    public string LastError { get; set; } = "";
    public string DcvState { get; set; } = "";

    public bool OnThisServer { get; set; }
    public InstallState Install { get; set; } = InstallState.Unknown;
    /// <summary>"Nguồn:Site, …" nơi chứng chỉ đang gắn.</summary>
    public string InstalledOn { get; set; } = "";
    public string LocalThumbprint { get; set; } = "";
    public DateTime? LocalCertNotAfter { get; set; }

    /// <summary>Chứng chỉ còn hạn.</summary>
    public bool ConHan => DaysLeft.HasValue ? DaysLeft.Value >= 0 : ValidTill.HasValue && ValidTill.Value.Date >= DateTime.Today;

    public string StatusText => Status switch
    {
        "active" => "Đang hoạt động",
        "issued" => "Đã cấp",
        "processing" => "Đang xử lý",
        "pending" => "Chờ xác thực",
        "new" => "Mới tạo",
        "incomplete" => "Chưa hoàn tất",
        "expired" => "Hết hạn",
        "cancelled" => "Đã hủy",
        "rejected" => "Bị từ chối",
        "refunded" => "Đã hoàn tiền",
        "revoked" => "Đã thu hồi",
        "" => "—",
        _ => Status,
    };

    public string InstallText => Install switch
    {
        InstallState.Installed => "Đã cài",
        InstallState.Outdated => "Cần cài bản mới",
        InstallState.Missing => "Chưa cài",
        InstallState.NotOnThisServer => "Không ở máy này",
        InstallState.Failed => "Cài lỗi",
        _ => "—",
    };
}
