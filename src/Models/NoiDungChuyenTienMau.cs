using SQLite;

namespace TaoQRChuyenTien.Models;

/// <summary>
/// Một mẫu nội dung chuyển tiền trong tab "Nội dung mẫu".
/// </summary>
[Table("NoiDungChuyenTienMau")]
public class NoiDungChuyenTienMau
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>Số thứ tự hiển thị.</summary>
    public int SoThuTu { get; set; }

    /// <summary>
    /// The template text defaults to an empty string, never null.
    /// </summary>
    public string NoiDung { get; set; } = "";
}
