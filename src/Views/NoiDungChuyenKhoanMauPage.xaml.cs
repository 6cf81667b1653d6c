using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class NoiDungChuyenKhoanMauPage : ContentPage
{
    private readonly NoiDungChuyenKhoanMauViewModel _vm;

    public NoiDungChuyenKhoanMauPage(NoiDungChuyenKhoanMauViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Reloads on every appearance, so templates edited on other pages show on return.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
