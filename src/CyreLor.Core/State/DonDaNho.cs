using CyreLor.Core.Api;

namespace CyreLor.Core.State;

/// <summary>
/// Một đơn mới vừa được nhắc nhưng chưa xử lý, nhớ lại để cửa sổ đang mở
/// thấy được ngay, khỏi bắt Load. Tóm tắt lưu sẵn để hiện ra luôn.
/// </summary>
public sealed class DonDaNho
{
    public OrderSummary? Tom { get; set; }
    public string MocDoi { get; set; } = "";

    /// <summary>Nguyên chi tiết đơn, lấy sẵn lúc nhắc. Có cái thì mở cửa sổ là hiện dãy mốc ngày liền,
    /// khỏi đợt mạng kéo vẽ cứng; null (nhớ từ bản cũ) thì cửa sổ vẫn bắt nạp như thường.</summary>
    public OrderDetail? ChiTiet { get; set; }

    /// <summary>
    /// LuuLuc marks when the order was remembered. MocDoi defaults to empty rather than null.
    /// </summary>
    public DateTime LuuLuc { get; set; }
}
