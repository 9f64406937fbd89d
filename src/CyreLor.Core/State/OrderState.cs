namespace CyreLor.Core.State;

public sealed class OrderState
{
    /// <summary>
    /// OrderId defaults to empty, and Get fills it with the lookup key.
    /// </summary>
    public string OrderId { get; set; } = "";
    public string Domain { get; set; } = "";
    public int Customer { get; set; }

    public string InstalledThumbprint { get; set; } = "";
    public List<string> InstalledTargets { get; set; } = new();
    public DateTime? InstalledAt { get; set; }

    public DateTime? LastReissueAt { get; set; }
    public string LastReissueResult { get; set; } = "";

    public string DcvMethod { get; set; } = "";
    public DateTime? LastDcvAt { get; set; }
    public int DcvAttempts { get; set; }
    public bool NeedsManualDcv { get; set; }
    public string ManualInstructions { get; set; } = "";

    /// <summary>CSR (PEM, chỉ mang dữ liệu công khai) dùng cho lần phát hành hiện tại — dùng đúng CSR khi confirm.</summary>
    public string LastCsrPem { get; set; } = "";

    public DateTime? LastRecheckAt { get; set; }

    public string Brand { get; set; } = "";
    public string CloudflareRecordId { get; set; } = "";
    public string CloudflareZone { get; set; } = "";
    public DateTime? LastCheckAt { get; set; }
    public string LastError { get; set; } = "";

    /// <summary>Bỏ qua đơn này (không phát hành/gia hạn/nhắc) — vd. SSL bán cho khách.</summary>
    public bool Ignored { get; set; }

    /// <summary>Ghi đè cục bộ chính sách gia hạn theo từng đơn (0 = dùng config chung).</summary>
    public int ReissueDaysBeforeOverride { get; set; }
    /// <summary>
    /// Zero means the global config applies, as with the override above.
    /// </summary>
    public int ReissueEveryDaysOverride { get; set; }

    /// <summary>Mốc SeldaDex start_at của chu kỳ dán đang dùng — để biết cert dán tay hết hạn khi nào.</summary>
    public DateTime? CurrentCertFrom { get; set; }

    /// <summary>Đã notify mốc cert này đến hạn chưa (so khớp notAfter) — tránh nhắc lặp hằng ngày.</summary>
    public string RenewNotifiedFor { get; set; } = "";
}

public sealed class AgentState
{
    /// <summary>
    /// Keys ignore case, so order ids that differ only in case share one state.
    /// </summary>
    public Dictionary<string, OrderState> Orders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime? LastScan { get; set; }
    public DateTime? LastDailyRun { get; set; }

    /// <summary>Mức đã chi cho gia hạn trong tháng.</summary>
    public string RenewMonth { get; set; } = "";
    /// <summary>
    /// Counts toward the month named in RenewMonth.
    /// </summary>
    public long RenewSpentThisMonth { get; set; }

    public OrderState Get(string orderId)
    {
        // A miss creates and stores a fresh state. Get never returns null, but it does add to
        // Orders.
        if (!Orders.TryGetValue(orderId, out var s)) Orders[orderId] = s = new OrderState { OrderId = orderId };
        return s;
    }
}
