using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class XemQRPage : ContentPage
{
    /// <summary>
    /// Runs every time the page appears, so LoadAsync repeats on each return.
    /// </summary>
    private readonly XemQRViewModel _vm;

    public XemQRPage(XemQRViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
