namespace CyreLor.Core.Config;

/// <summary>
/// Notify is 0, so the default value of this enum is the notify-only choice.
/// </summary>
public enum RenewMode
{
    /// <summary>Chỉ báo cho admin — mặc định an toàn, cho hết hạn hay cho tự gia hạn là lựa chọn có chủ đích, không bật sẵn.</summary>
    Notify = 0,
    /// <summary>Tự gia hạn (và tự cấp lại cho Organization) khi gần hết hạn — cần bật tường minh + ngưỡng ngày cụ thể.</summary>
    Auto = 1
}
