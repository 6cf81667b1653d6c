using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class ThemSuaTaiKhoanPage : ContentPage
{
    private readonly ThemSuaTaiKhoanViewModel _vm;

    public ThemSuaTaiKhoanPage(ThemSuaTaiKhoanViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Loads on each appearance; the view model decides between adding and editing.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
