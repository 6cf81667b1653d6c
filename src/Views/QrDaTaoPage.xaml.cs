using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class QrDaTaoPage : ContentPage
{
    private readonly QrDaTaoViewModel _vm;

    public QrDaTaoPage(QrDaTaoViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Reloads on every appearance, so QR codes saved elsewhere show up.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
