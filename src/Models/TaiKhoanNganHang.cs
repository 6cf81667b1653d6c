using SQLite;

namespace TaoQRChuyenTien.Models;

/// <summary>
/// Tài khoản ngân hàng của user, dùng để tạo QR.
/// </summary>
[Table("TaiKhoanNganHang")]
public class TaiKhoanNganHang
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>
    /// This refers to NganHang.Id. Deleting a bank row leaves this value pointing nowhere.
    /// </summary>
    [Indexed]
    public int IdNganHang { get; set; }

    public string SoTaiKhoan { get; set; } = "";
    /// <summary>
    /// This defaults to an empty string, never null.
    /// </summary>
    public string ChuTaiKhoan { get; set; } = "";

    /// <summary>Ghi chú của tài khoản.</summary>
    public string? GhiChu { get; set; }

    /// <summary>Tài khoản mặc định.</summary>
    public bool LaMacDinh { get; set; }

    public DateTime TaoLuc { get; set; } = DateTime.Now;

    // Không lưu vào DB, được điền lúc chạy.
    [Ignore]
    public string? TenNganHang { get; set; }

    /// <summary>
    /// ThongTinDayDu reads these runtime fields. If they are unfilled, it yields " - 0123 - Owner"
    /// with an empty bank name.
    /// </summary>
    [Ignore]
    public string? BinNganHang { get; set; }

    [Ignore]
    public string? LogoNganHang { get; set; }

    /// <summary>Tên ngân hàng + số tài khoản + tên chủ TK.</summary>
    [Ignore]
    public string ThongTinDayDu => $"{TenNganHang} - {SoTaiKhoan} - {ChuTaiKhoan}";
}
