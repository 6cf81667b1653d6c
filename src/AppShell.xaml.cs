using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Route names here are the strings Shell.GoToAsync must use exactly.
        Routing.RegisterRoute("ThemSuaQr", typeof(ThemSuaQrPage));
        Routing.RegisterRoute("ThemSuaTaiKhoan", typeof(ThemSuaTaiKhoanPage));
        Routing.RegisterRoute("XemQR", typeof(XemQRPage));
        Routing.RegisterRoute("NoiDungChuyenKhoanMau", typeof(NoiDungChuyenKhoanMauPage));
    }
}
