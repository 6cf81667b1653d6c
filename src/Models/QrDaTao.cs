using SQLite;

namespace TaoQRChuyenTien.Models;

/// <summary>
/// Bản ghi mỗi lần bấm "Tạo QR". TenNganHang/LogoNganHang/BinNganHang
/// không lưu vào DB mà được điền lúc chạy.
/// Dùng chung cho cả hai tab "Đã tạo" và "Mẫu".
/// </summary>
[Table("QrDaTao")]
public class QrDaTao
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>
    /// This refers to NganHang.Id. The bank name, BIN and logo below are looked up from it at run
    /// time.
    /// </summary>
    [Indexed]
    public int IdNganHang { get; set; }

    public string SoTaiKhoan { get; set; } = "";
    public string? ChuTaiKhoan { get; set; }

    /// <summary>Số tiền chuyển (đơn vị VND). Null = QR tĩnh không cố định số tiền.</summary>
    public long? SoTien { get; set; }

    public string? NoiDungChuyenTien { get; set; }
    public string? MoTa { get; set; }
    public string? Nhan { get; set; }

    /// <summary>
    /// Colours are hex strings such as "#000000". Each text part has its own colour and size pair.
    /// </summary>
    public string MauChuSoTien { get; set; } = "#000000";
    public double SizeChuSoTien { get; set; } = 40;

    public string MauChuNhan { get; set; } = "#558ED5";
    public double SizeChuNhan { get; set; } = 25;

    /// <summary>Chữ nội dung chuyển tiền (mặc định xanh lá đậm).</summary>
    public string MauChuGhiChu { get; set; } = "#28A745";
    public double SizeChuGhiChu { get; set; } = 35;

    /// <summary>Chữ tên ngân hàng.</summary>
    public string MauChuNganHang { get; set; } = "#28A745";
    public double SizeChuNganHang { get; set; } = 35;

    public string? DuongDanLogo { get; set; }

    /// <summary>
    /// Cài đặt hiển thị riêng cho mỗi QR: ẩn/hiện từng thành phần.
    /// </summary>
    public bool HienLogo { get; set; } = true;
    /// <summary>
    /// This only has effect together with HienLogo.
    /// </summary>
    public bool DungLogoNganHang { get; set; } = true;
    public bool HienSoTien { get; set; } = true;
    public bool HienNoiDungChuyenTien { get; set; } = true;
    public bool HienTenNganHang { get; set; } = true;
    public bool HienSoTaiKhoan { get; set; } = true;
    public bool HienTenChuTaiKhoan { get; set; } = true;

    /// <summary>
    /// True = bản ghi thuộc tab "Mẫu".
    /// </summary>
    [Indexed]
    public bool LaMau { get; set; }

    /// <summary>Thứ tự sắp trong tab Mẫu.</summary>
    public int SoThuTuMau { get; set; }

    /// <summary>Lần cuối share QR mẫu này.</summary>
    public DateTime? LanShareCuoi { get; set; }

    /// <summary>
    /// This is local time, like CapNhatLuc. LicenseService keeps its check time in UTC instead.
    /// </summary>
    public DateTime NgayTao { get; set; } = DateTime.Now;

    // Không lưu vào DB, được điền lúc chạy.
    [Ignore]
    public string? TenNganHang { get; set; }

    /// <summary>
    /// SQLite-net skips Ignore properties. After a load they stay null until filled, so display
    /// code must allow for that.
    /// </summary>
    [Ignore]
    public string? BinNganHang { get; set; }

    [Ignore]
    public string? LogoNganHang { get; set; }
}
