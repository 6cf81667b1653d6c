using DienThoaiGia;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Tests;

public class ChiaSeVaTaoQrTests
{
    [Fact]
    public Task ChiaSeQrMau_TheoThuTuTimVaChiaSeTrongDungThu() => MoApp.Chay(async dt =>
    {
        var tk = await dt.ThemTaiKhoanAsync();
        await dt.ThemQrAsync(tk, "Khong phai mau");
        // Sample B gets number 2 and is added before sample A, which gets number 1, so the
        // expected order A then B shows the list is sorted by sample number, not by insertion; the
        // non-sample QR above must be left out, hence the count of 2.
        var b = await dt.ThemQrAsync(tk, "Mau B", laMau: true, stt: 2);
        var a = await dt.ThemQrAsync(tk, "Mau A", laMau: true, stt: 1);
        var trang = await dt.MoTabAsync("Chia sẻ QR");
        var vm = (ChiaSeQRViewModel)trang.BindingContext;
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 2);
        Assert.Equal(new[] { a.Id, b.Id }, vm.DanhSachQr.Select(x => x.Id));

        // Lower-case "mau b" is expected to match only "Mau B", so the search ignores case.
        trang.Tim<SearchBar>(_ => true).Text = "mau b";
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 1);
        Assert.Equal(b.Id, vm.DanhSachQr[0].Id);

        DienThoai.Bam(DienThoai.Dong(trang.Tim<CollectionView>(_ => true), vm.DanhSachQr[0]), "Chia sẻ");
        await DienThoai.ChoAsync(() => dt.DaChiaSe.Count == 1);
        Assert.EndsWith(".png", ((ShareFileRequest)dt.DaChiaSe[0]).File!.FullPath);
        // Only the shared sample gets its last-share time stamped; the other keeps null.
        Assert.NotNull((await dt.Db().GetQrByIdAsync(b.Id))!.LanShareCuoi);
        Assert.Null((await dt.Db().GetQrByIdAsync(a.Id))!.LanShareCuoi);
    });

    [Fact]
    public Task TaoQrNhanh_TaiKhoanMacDinhVeChiaSeLuu() => MoApp.Chay(async dt =>
    {
        await dt.ThemTaiKhoanAsync(macDinh: false, so: "111");
        // This second account is saved straight to the database as the default, so the selected
        // account must be "222" rather than the first-added, non-default "111".
        var tk = new Models.TaiKhoanNganHang { IdNganHang = (await dt.Db().GetNganHangsAsync())[0].Id, SoTaiKhoan = "222", ChuTaiKhoan = "B", LaMacDinh = true };
        await dt.Db().SaveTaiKhoanAsync(tk);
        await dt.MoTabAsync("QR đã tạo");
        var trang = await dt.MoTabAsync("Tạo QR");
        var vm = (TaoQRViewModel)trang.BindingContext;
        await DienThoai.ChoAsync(() => vm.TaiKhoanChon != null);
        Assert.Equal("222", vm.TaiKhoanChon!.SoTaiKhoan);

        trang.O("Số tiền").Text = "75000";
        trang.O("Nội dung").Text = "An trua";
        trang.O("Nhãn").Text = "Cam on";
        DienThoai.Bam(trang, "Tạo QR");
        await DienThoai.ChoAsync(() => vm.DaCoQr);
        DienThoai.Bam(trang, "📤 Chia sẻ QR");
        await DienThoai.ChoAsync(() => dt.DaChiaSe.Count == 1);
        DienThoai.Bam(trang, "Lưu vào danh sách");
        await DienThoai.ChoAsync(() => dt.HopThoais.Any(h => h.TieuDe == "Đã lưu"));
        var qr = Assert.Single(await dt.Db().GetQrDaTaosAsync());
        Assert.Equal(("222", 75000L, "An trua", "Cam on"), (qr.SoTaiKhoan, qr.SoTien!.Value, qr.NoiDungChuyenTien, qr.Nhan));
    });

    [Fact]
    public Task TaoQrNhanh_ChuaCoTaiKhoan_ThongBao() => MoApp.Chay(async dt =>
    {
        var trang = await dt.MoTabAsync("Tạo QR");
        await Task.Delay(200);
        DienThoai.Bam(trang, "Tạo QR");
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Vui lòng chọn tài khoản nhận.", dt.HopThoais[0].NoiDung);
    });
}
