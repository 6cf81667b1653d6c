using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

/// <summary>
/// Màn hình Thêm/Sửa QR.
/// </summary>
public partial class ThemSuaQrPage : ContentPage
{
    public ThemSuaQrPage(ThemSuaQrViewModel vm)
    {
        InitializeComponent();
        // The XAML's compiled bindings expect this view model type.
        BindingContext = vm;
    }

    private void OnMoMayTinhClicked(object? sender, EventArgs e)
    {
        // Not awaited, so the click handler returns at once and any failure goes unobserved.
        _ = InAppBrowser.MoAnhDaLuuAsync();
    }
}
