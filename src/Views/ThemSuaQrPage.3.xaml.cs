using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class ThemSuaQrPage : ContentPage
{
    public ThemSuaQrPage()
    {
        // Set before InitializeComponent so XAML bindings first resolve against the view model.
        BindingContext = new ThemSuaQrPageVM(Shell.Current);
        InitializeComponent();
    }
}
