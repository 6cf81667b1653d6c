/*
 * A page that binds to its injected view model and loads that model's data when shown.
 */
using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class XemQRPage : ContentPage
{
    private readonly XemQRViewModel _vm;

    public XemQRPage(XemQRViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the data reloads each time; no caller can catch exceptions
        // from this async void.
        await _vm.LoadAsync();
    }
}
