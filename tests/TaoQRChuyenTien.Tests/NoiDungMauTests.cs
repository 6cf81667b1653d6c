/*
 * Drives the template-content page, opened from the QR form, through add, edit, reorder and
 * delete, and checks both the view model list and the stored rows.
 */
using DienThoaiGia;
using TaoQRChuyenTien.ViewModels;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.Tests;

public class NoiDungMauTests
{
    [Fact]
    public Task ThemSuaDoiThuTuXoaMau() => MoApp.Chay(async dt =>
    {
        var ds = await dt.MoTabAsync("QR đã tạo");
        DienThoai.BamToolbar(ds, "Thêm");
        var form = await dt.ChoTrangAsync<ThemSuaQrPage>();
        DienThoai.Bam(form, "☰");
        var trang = await dt.ChoTrangAsync<NoiDungChuyenKhoanMauPage>();
        var vm = (NoiDungChuyenKhoanMauViewModel)trang.BindingContext;

        // Nội dung trống bị từ chối.
        DienThoai.Bam(trang, "Thêm");
        // Waits for the first dialog, which is the rejection of the empty text.
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Thiếu nội dung", dt.HopThoais[0].TieuDe);

        var o = trang.O("Nội dung mẫu");
        o.Text = "Tiền nhà tháng 12";
        DienThoai.Bam(trang, "Thêm");
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 1);
        o.Text = "Điện nước";
        DienThoai.Bam(trang, "Thêm");
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 2);
        // Stored text loses its Vietnamese diacritics, so Tiền nhà tháng 12 becomes Tien nha thang
        // 12.
        Assert.Equal(new[] { "Tien nha thang 12", "Dien nuoc" }, vm.DanhSach.Select(x => x.NoiDung));

        // Sửa qua hộp nhập.
        var cv = trang.Tim<CollectionView>(_ => true);
        // The queued string is the answer the fake phone gives to the edit prompt.
        dt.TraLoi.Enqueue("Tiền điện");
        var cu = vm.DanhSach[1];
        DienThoai.Bam(DienThoai.Dong(cv, cu), "Sửa");
        // The wait requires a different object at index 1, so an edit shows up as a replaced list
        // entry, with the new text also stripped to Tien dien.
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 2 && vm.DanhSach[1] != cu && vm.DanhSach[1].NoiDung == "Tien dien");

        // Lên, xuống.
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSach[1]), "▲");
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 2 && vm.DanhSach[0].NoiDung == "Tien dien");
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSach[0]), "▼");
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 2 && vm.DanhSach[1].NoiDung == "Tien dien");
        // The database order matches the list after moving up and then down, so the reordering is
        // saved and not just shown.
        Assert.Equal(new[] { "Tien nha thang 12", "Tien dien" }, (await dt.Db().GetNoiDungMauAsync()).Select(x => x.NoiDung));

        // Xóa sau khi xác nhận; từ chối thì giữ lại.
        dt.TraLoi.Enqueue(false);
        var n = dt.HopThoais.Count;
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSach[0]), "Xóa");
        await dt.ChoHopThoaiAsync(n + 1);
        Assert.Equal(2, (await dt.Db().GetNoiDungMauAsync()).Count);
        // Nothing is queued for this second delete, and the test expects the item to be gone.
        DienThoai.Bam(DienThoai.Dong(cv, vm.DanhSach[0]), "Xóa");
        await DienThoai.ChoAsync(() => vm.DanhSach.Count == 1);
        Assert.Equal("Tien dien", Assert.Single(await dt.Db().GetNoiDungMauAsync()).NoiDung);
    });
}
