using TaoQRChuyenTien.Services;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        TrialService.KhoiTao();
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(ServiceHelper.Get<AppShell>());

    /// <summary>Màn hình đăng nhập trong NavigationPage (để mở Đăng ký, Quên mật khẩu, Gia hạn).</summary>
    public static void GoToLogin() =>
        Current!.Windows[0].Page = new NavigationPage(ServiceHelper.Get<PageDangNhap>());

    /// <summary>Về lại các tab chính.</summary>
    public static void GoToMainApp() =>
        Current!.Windows[0].Page = ServiceHelper.Get<AppShell>();
}
