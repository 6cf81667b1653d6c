/*
 * Tests the saved-QR list page: search, the template filter, opening the view and edit pages with
 * the right id, and delete, then the view page's image rendering and sharing. Data is written
 * straight into the database before the tab opens.
 */
using DienThoaiGia;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using TaoQRChuyenTien.ViewModels;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.Tests;

public class QrDaTaoTests
{
    [Fact]
    public Task DanhSach_TimLocXemSuaXoa() => MoApp.Chay(async dt =>
    {
        var tk = await dt.ThemTaiKhoanAsync();
        var qr1 = await dt.ThemQrAsync(tk, "Tien nha");
        var qr2 = await dt.ThemQrAsync(tk, "Tien dien", laMau: true);
        var trang = await dt.MoTabAsync("QR đã tạo");
        var vm = (QrDaTaoViewModel)trang.BindingContext;
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 2);
        // The bank name comes from the account's IdNganHang, so the VietinBank row added earlier
        // must be joined in.
        Assert.Equal("VietinBank", vm.DanhSachQr[0].TenNganHang);

        // Tìm (chờ 400 ms sau phím cuối).
        trang.Tim<SearchBar>(_ => true).Text = "nha";
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 1);
        Assert.Equal(qr1.Id, vm.DanhSachQr[0].Id);
        trang.Tim<SearchBar>(_ => true).Text = "";
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 2);

        // Lọc QR mẫu.
        trang.Tim<Picker>(_ => true).SelectedItem = "QR Mẫu";
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 1);
        Assert.Equal(qr2.Id, vm.DanhSachQr[0].Id);

        // Mở xem, mở sửa đúng id.
        var cv = trang.Tim<CollectionView>(_ => true);
        DienThoai.Cham(DienThoai.Dong(cv, vm.DanhSachQr[0]));
        var xem = await dt.ChoTrangAsync<XemQRPage>();
        Assert.Equal(qr2.Id, ((XemQRViewModel)xem.BindingContext).QrId);
        // Navigating to .. pops back to the list page, and the same CollectionView is used again
        // afterwards.
        await dt.Shell!.GoToAsync("..");
        await dt.ChoTrangAsync<QrDaTaoPage>();
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSachQr[0]), "Sửa");
        var sua = await dt.ChoTrangAsync<ThemSuaQrPage>();
        Assert.Equal(qr2.Id, ((ThemSuaQrViewModel)sua.BindingContext).QrId);
        await dt.Shell!.GoToAsync("..");
        await dt.ChoTrangAsync<QrDaTaoPage>();

        // Xóa sau khi xác nhận.
        await Task.Delay(100);
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 1 && !vm.IsBusy);
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSachQr[0]), "Xóa");
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 0);
        Assert.Equal("Xóa QR", dt.HopThoais.Last().TieuDe);
        // Only qr2 is removed, while qr1, hidden by the filter, is still stored.
        Assert.Equal(qr1.Id, Assert.Single(await dt.Db().GetQrDaTaosAsync()).Id);
    });

    [Fact]
    public Task XemQR_VeAnhVaChiaSe() => MoApp.Chay(async dt =>
    {
        var tk = await dt.ThemTaiKhoanAsync();
        var qr = await dt.ThemQrAsync(tk, "Tien nha");
        await dt.Shell!.GoToAsync($"XemQR?id={qr.Id}");
        var xem = await dt.ChoTrangAsync<XemQRPage>();
        var vm = (XemQRViewModel)xem.BindingContext;
        await DienThoai.ChoAsync(() => vm.QrImageSource != null);
        Assert.Equal("VietinBank • 0123456789", vm.ThongTinHienThi);

        DienThoai.Bam(xem, "Chia sẻ QR");
        await DienThoai.ChoAsync(() => dt.DaChiaSe.Count == 1);
        var file = ((ShareFileRequest)dt.DaChiaSe[0]).File!.FullPath;
        // 0x89 is the first byte of the PNG file signature.
        Assert.Equal(0x89, File.ReadAllBytes(file)[0]);
        // Sharing records a last-share time on the QR row.
        Assert.NotNull((await dt.Db().GetQrByIdAsync(qr.Id))!.LanShareCuoi);
    });
}
