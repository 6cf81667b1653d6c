using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class NganHangPage : ContentPage
{
    private readonly NganHangViewModel _vm;

    public NganHangPage(NganHangViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Reloads on every appearance, so bank changes made elsewhere show.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
