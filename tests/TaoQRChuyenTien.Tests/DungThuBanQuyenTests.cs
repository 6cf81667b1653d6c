using Microsoft.Maui.Storage;
using TaoQRChuyenTien.Helpers;
using TaoQRChuyenTien.Services;

namespace TaoQRChuyenTien.Tests;

public class DungThuBanQuyenTests
{
    [Fact]
    public Task QuyTac_LuiNgayKhoaDungThu_LoiMangKhongGhiLanKiemTra() => MoApp.Chay(async dt =>
    {
        Assert.True(TrialService.ConHanDungThu());
        Assert.Equal(10, TrialService.SoNgayConLai());

        // Đồng hồ bị lùi quá 12 tiếng so với lần mở cuối: khóa dùng thử, kể cả sau đó.
        Preferences.Set("trial_lan_mo_cuoi", DateTime.UtcNow.AddDays(1).ToString("o"));
        Assert.False(TrialService.ConHanDungThu());
        Preferences.Set("trial_lan_mo_cuoi", DateTime.UtcNow.ToString("o"));
        Assert.False(TrialService.ConHanDungThu());

        // Máy chủ bản quyền không tới được: lỗi mạng, không ghi lần kiểm tra nên lần sau hỏi lại.
        ApiConfig.Token = "tk";
        ApiConfig.BaseUrl = "http://127.0.0.1:9/api/";
        var lic = dt.Services.GetRequiredService<LicenseService>();
        var kq = await lic.KiemTraNeuCanAsync();
        Assert.Equal(LicenseStatus.LoiMang, kq!.Status);
        Assert.False(kq.DuocPhep);
        Assert.NotNull(await lic.KiemTraNeuCanAsync());
    });
}
