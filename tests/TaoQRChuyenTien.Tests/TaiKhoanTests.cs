/*
 * Walks an account through the Ngân hàng tab: add with a validation failure, then edit, search and
 * delete, checking the list view model and the database after each step. The three banks are added
 * first so the form's bank picker has data.
 */
using DienThoaiGia;
using TaoQRChuyenTien.ViewModels;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.Tests;

public class TaiKhoanTests
{
    [Fact]
    public Task ThemSuaTimXoaTaiKhoan() => MoApp.Chay(async dt =>
    {
        await dt.ThemNganHangAsync();
        var trang = (NganHangPage)await dt.MoTabAsync("Ngân hàng");

        DienThoai.BamToolbar(trang, "Thêm");
        var form = await dt.ChoTrangAsync<ThemSuaTaiKhoanPage>();
        var vm = (ThemSuaTaiKhoanViewModel)form.BindingContext;
        // Waits until the form has loaded the three banks added earlier.
        await DienThoai.ChoAsync(() => vm.NganHangs.Count == 3);
        var tim = form.Tim<SearchBar>(_ => true);
        // Typing vietin and then pressing search selects the matching bank, here the one with BIN
        // 970415.
        tim.Text = "vietin";
        ((ISearchBarController)tim).OnSearchButtonPressed();
        Assert.Equal("970415", vm.NganHangChon.Bin);
        form.O("Tên chủ").Text = "Tran Thi B";
        form.O("Ghi chú").Text = "Lương";
        // The form has a single Switch, the default-account flag that is checked as true below.
        form.Tim<Switch>(_ => true).IsToggled = true;

        // Thiếu số tài khoản: bị từ chối, không lưu gì.
        DienThoai.Bam(form, "Lưu");
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Vui lòng nhập số tài khoản.", dt.HopThoais[0].NoiDung);
        // The rejected save must not write a partial account.
        Assert.Empty(await dt.Db().GetTaiKhoansAsync());

        form.O("Số tài khoản").Text = "0123456789";
        DienThoai.Bam(form, "Lưu");
        await dt.ChoTrangAsync<NganHangPage>();
        var nhVm = (NganHangViewModel)trang.BindingContext;
        await DienThoai.ChoAsync(() => nhVm.TaiKhoans.Count == 1);
        var tk = nhVm.TaiKhoans[0];
        Assert.Equal(("VietinBank", "0123456789", "Tran Thi B", "Lương", true),
            (tk.TenNganHang, tk.SoTaiKhoan, tk.ChuTaiKhoan, tk.GhiChu, tk.LaMacDinh));

        // Sửa.
        var cv = trang.Tim<CollectionView>(_ => true);
        DienThoai.Bam(DienThoai.Dong(cv, tk), "Sửa");
        form = await dt.ChoTrangAsync<ThemSuaTaiKhoanPage>();
        // Waits until the stored values are in the form, so the new name is typed over loaded data
        // and not replaced by it.
        await DienThoai.ChoAsync(() => form.O("Tên chủ").Text == "Tran Thi B");
        form.O("Tên chủ").Text = "Tran Thi C";
        DienThoai.Bam(form, "Lưu");
        await dt.ChoTrangAsync<NganHangPage>();
        await DienThoai.ChoAsync(() => nhVm.TaiKhoans.Count == 1 && nhVm.TaiKhoans[0].ChuTaiKhoan == "Tran Thi C");
        // There is still one row, so editing updated the account rather than inserting another.
        Assert.Single(await dt.Db().GetTaiKhoansAsync());

        // Tìm.
        var timTk = trang.Tim<SearchBar>(_ => true);
        timTk.Text = "khong co";
        ((ISearchBarController)timTk).OnSearchButtonPressed();
        await DienThoai.ChoAsync(() => nhVm.TaiKhoans.Count == 0);
        // A single letter from Tran Thi C brings the account back after the empty result.
        timTk.Text = "c";
        ((ISearchBarController)timTk).OnSearchButtonPressed();
        await DienThoai.ChoAsync(() => nhVm.TaiKhoans.Count == 1);

        // Xóa sau khi xác nhận.
        var n = dt.HopThoais.Count;
        DienThoai.Bam(DienThoai.Dong(cv, nhVm.TaiKhoans[0]), "Xóa");
        await dt.ChoHopThoaiAsync(n + 1);
        // Index n is the first dialog after the delete press, which is the confirmation.
        Assert.Equal("Xóa tài khoản", dt.HopThoais[n].TieuDe);
        await DienThoai.ChoAsync(() => nhVm.TaiKhoans.Count == 0);
        Assert.Empty(await dt.Db().GetTaiKhoansAsync());
    });
}
