using DienThoaiGia;
using Microsoft.Maui.Storage;

namespace TaoQRChuyenTien.Tests;

public class BatDauTests
{
    [Fact]
    public Task KhoiDong_MoAppShellNamTabVaBatDauDungThu() => MoApp.Chay(dt =>
    {
        var shell = Assert.IsType<AppShell>(dt.Window.Page);
        Assert.Equal(new[] { "Tạo QR", "Chia sẻ QR", "QR đã tạo", "Ngân hàng", "Thông tin" },
            shell.Items.SelectMany(i => i.Items).Select(t => t.Title));
        // Launch must leave the trial start key in Preferences.
        Assert.True(Preferences.ContainsKey("trial_ngay_cai"));
        Assert.IsType<Views.TaoQRPage>(dt.TrangHienTai);
        return Task.CompletedTask;
    });
}
