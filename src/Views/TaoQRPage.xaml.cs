using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class TaoQRPage : ContentPage
{
    private readonly TaoQRViewModel _vm;

    public TaoQRPage(TaoQRViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Reloads on every appearance, so account changes made elsewhere show here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
