/*
 * Checks bank-list sync against the fake server: the first open of the Ngân hàng tab fills the
 * database, a manual update keeps the same rows, and a failed update leaves them untouched.
 */
using DienThoaiGia;
using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Tests;

public class NganHangTests
{
    [Fact]
    public Task DongBoDanhBaNganHang_LanDauCapNhatVaKhiMayChuTat() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        var trang = await dt.MoTabAsync("Ngân hàng");
        var vm = (NganHangViewModel)trang.BindingContext;
        // Polls up to 500 times at 20 ms, about 10 seconds, for the first sync to write any bank.
        for (var i = 0; i < 500 && await dt.Db().CountNganHangAsync() == 0; i++) await Task.Delay(20);
        var ds = await dt.Db().GetNganHangsAsync();
        Assert.Equal(11, ds.Count);
        Assert.True(ds.Single(x => x.Code == "MOMO").LaViDienTu);
        Assert.False(ds.Single(x => x.Code == "VCB").LaViDienTu);
        Assert.Empty(dt.HopThoais);

        // Kéo làm mới trong lúc đang cập nhật: vòng xoay vẫn tắt khi xong.
        DienThoai.BamToolbar(trang, "Cập nhật ngân hàng");
        // Setting IsRefreshing while the update runs checks that the view model still clears the
        // spinner when the update ends.
        trang.Tim<RefreshView>(_ => true).IsRefreshing = true;
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Đã cập nhật 11 ngân hàng.", dt.HopThoais[0].NoiDung);
        await DienThoai.ChoAsync(() => !vm.IsBusy);
        Assert.False(vm.IsRefreshing);
        var sau = await dt.Db().GetNganHangsAsync();
        // Matching Id and Bin pairs show that the second sync updated rows in place rather than
        // adding or recreating them.
        Assert.Equal(ds.Select(x => (x.Id, x.Bin)).OrderBy(x => x.Id), sau.Select(x => (x.Id, x.Bin)).OrderBy(x => x.Id));

        await mayChu.StopAsync();
        DienThoai.BamToolbar(trang, "Cập nhật ngân hàng");
        await dt.ChoHopThoaiAsync(2);
        Assert.Equal("Lỗi", dt.HopThoais[1].TieuDe);
        Assert.Equal(11, await dt.Db().CountNganHangAsync());
    });
}
