/*
 * Checks the database service's data rules in one app run. A bank upsert matches rows by Bin,
 * keeping the stored Id and local logo while taking the new name, and adds any Bin it has not
 * seen. Accounts and QRs read back with their bank's name, BIN and logo, and sample QRs come out
 * ordered by sample number.
 */
using TaoQRChuyenTien.Models;

namespace TaoQRChuyenTien.Tests;

public class DatabaseServiceTests
{
    [Fact]
    public Task QuyTacDuLieu_UpsertGiuIdVaLogo_DienNganHang_ThuTuMau() => MoApp.Chay(async dt =>
    {
        var db = dt.Db();
        var nh = (await dt.ThemNganHangAsync()).First(x => x.Bin == "970415");
        nh.LogoLocalPath = "/logo/icb.png";
        // The logo path is written through a separate connection to the same file, bypassing the
        // service, so the upsert has to keep a value it never set.
        await new SQLite.SQLiteAsyncConnection(Data.DatabaseService.DbPath).UpdateAsync(nh);

        // Danh bạ mới: cùng Bin → giữ Id và logo đã lưu, đổi tên; Bin mới → thêm.
        await db.UpsertNganHangsAsync(new List<NganHang>
        {
            new() { Bin = "970415", Code = "ICB", TenVietTat = "VietinBank Moi", LogoUrl = "https://x/icb.png" },
            new() { Bin = "970422", Code = "MB", TenVietTat = "MBBank" },
        });
        var ds = await db.GetNganHangsAsync();
        Assert.Equal(4, ds.Count);
        var icb = ds.Single(x => x.Bin == "970415");
        Assert.Equal((nh.Id, "/logo/icb.png", "VietinBank Moi"), (icb.Id, icb.LogoLocalPath, icb.TenVietTat));

        // Tài khoản và QR đọc ra mang tên, BIN, logo ngân hàng (logo riêng trước URL).
        var tk = new TaiKhoanNganHang { IdNganHang = icb.Id, SoTaiKhoan = "1", ChuTaiKhoan = "A" };
        await db.SaveTaiKhoanAsync(tk);
        var mb = ds.Single(x => x.Bin == "970422");
        // MB's sample (number 3) goes in before ICB's (number 1), yet the read expects 970415
        // first, and the non-sample QR is not returned at all.
        await db.SaveQrAsync(new QrDaTao { IdNganHang = mb.Id, SoTaiKhoan = "9", LaMau = true, SoThuTuMau = 3 });
        await db.SaveQrAsync(new QrDaTao { IdNganHang = icb.Id, SoTaiKhoan = "1", LaMau = true, SoThuTuMau = 1 });
        await db.SaveQrAsync(new QrDaTao { IdNganHang = icb.Id, SoTaiKhoan = "1", LaMau = false });
        var tkDoc = await db.GetTaiKhoanByIdAsync(tk.Id);
        Assert.Equal(("VietinBank Moi", "970415", "/logo/icb.png"), (tkDoc!.TenNganHang, tkDoc.BinNganHang, tkDoc.LogoNganHang));
        var mau = await db.GetQrMauAsync();
        Assert.Equal(new[] { "970415", "970422" }, mau.Select(x => x.BinNganHang));
        Assert.Equal(new[] { "VietinBank Moi", "MBBank" }, mau.Select(x => x.TenNganHang));
    });
}
