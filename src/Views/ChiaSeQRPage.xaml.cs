using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class ChiaSeQRPage : ContentPage
{
    private readonly ChiaSeQRViewModel _vm;

    public ChiaSeQRPage(ChiaSeQRViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Reloads each time the page shows, picking up edits made elsewhere.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
