using SQLite;

namespace TaoQRChuyenTien.Models;

[Table("NganHang")]
public class NganHang
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>Mã BIN 6 chữ số dùng tạo VietQR (vd "970415" cho VietinBank).</summary>
    [Indexed]
    public string Bin { get; set; } = "";

    /// <summary>Mã viết tắt (vd "VietinBank").</summary>
    [Indexed]
    public string Code { get; set; } = "";

    /// <summary>
    /// This falls back to Code when the directory gives no short name.
    /// </summary>
    public string TenVietTat { get; set; } = "";
    public string TenDayDu { get; set; } = "";

    /// <summary>URL logo gốc trên VietQR.</summary>
    public string? LogoUrl { get; set; }

    /// <summary>Đường dẫn file logo lưu cục bộ.</summary>
    public string? LogoLocalPath { get; set; }

    /// <summary>
    /// This is set from a keyword guess over code and names in ApiService.LaVi, not from a field of
    /// the bank directory.
    /// </summary>
    public bool LaViDienTu { get; set; }

    /// <summary>
    /// This may be null when the directory omits it.
    /// </summary>
    public string? SwiftCode { get; set; }

    /// <summary>Giá trị transferSupport từ VietQR.</summary>
    public int VietQRStatus { get; set; }

    /// <summary>Thời điểm cập nhật danh sách lần cuối.</summary>
    public DateTime CapNhatLuc { get; set; } = DateTime.Now;
}
