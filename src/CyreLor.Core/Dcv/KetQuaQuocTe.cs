using CyreLor.Core.Api;

namespace CyreLor.Core.Dcv;

/// <summary>Điểm đo từ một thành phố.</summary>
public sealed record DiemDo(string QuocGia, string ThanhPho, int Ma, bool Dat, string NhanXet);

/// <summary>Gộp kết quả đo đa điểm thành một câu trả lời dùng được.</summary>
public sealed record KetQuaQuocTe(bool DoDuoc, bool DatHet, List<DiemDo> Diem, string GoiY)
{
    /// <summary>
    /// When nothing was measured, the points are ignored and a fixed message is shown.
    /// </summary>
    public string TomTat => DoDuoc
        ? string.Join("; ", Diem.Select(d => $"{d.QuocGia}: {d.NhanXet}"))
        : "Không đo được từ nước ngoài (Globalping không phản hồi).";
}
