namespace CyreLor.Core.Config;

/// <summary>
/// Saved in config.json by member name, so renaming a member stops older files from loading that
/// value.
/// </summary>
public enum CheDoQuanLy
{
    /// <summary>Monitor mọi cert của mọi tài khoản active.</summary>
    TatCa = 0,
    /// <summary>Chỉ những cert trong <see cref="QuanLySettings.DanhSachDon"/>.</summary>
    DanhSach = 1,
    /// <summary>Theo pattern tên miền (ITEM_NAME) — xem <see cref="QuanLySettings.MauTenMien"/>.</summary>
    TenMien = 2,
    /// <summary>Mỗi máy chỉ quản lý cert của chính tên miền đang chạy đó.</summary>
    TrenMayNay = 3
}
