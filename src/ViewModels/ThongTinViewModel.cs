/*
 * Supplies the about page title and a fixed version string for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaoQRChuyenTien.ViewModels;

public partial class ThongTinViewModel : BaseViewModel
{
    [ObservableProperty] private string phienBan = "1.0";

    public ThongTinViewModel()
    {
        Title = "Thông tin";
    }
}
