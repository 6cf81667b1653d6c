using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views;

public partial class MayTinhPage : ContentPage
{
    private readonly MayTinhViewModel _vm;

    /// <summary>Bắn ra khi user bấm OK, kèm số tiền đã tính.</summary>
    public event Action<long>? SoTienXacNhan;

    public MayTinhPage(MayTinhViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>Khi mở từ QR code với số tiền sẵn — nhập lên máy tính.</summary>
    public MayTinhPage(MayTinhViewModel vm, long soTienBanDau) : this(vm)
    {
        if (soTienBanDau > 0)
        {
            // Nếu là bội số của 1000 → giữ Nhận nghìn, nhập phần nghìn
            if (soTienBanDau % 1000 == 0)
            {
                // A multiple of 1000 is entered divided by 1000 while NhanNghin keeps its value,
                // e.g. 50000 is entered as "50".
                _vm.Bieuthuc_Set((soTienBanDau / 1000).ToString());
            }
            else
            {
                // Other amounts are entered in full with ×1000 turned off, so 12500 stays 12500
                // rather than becoming 12500000.
                _vm.NhanNghin = false;
                _vm.Bieuthuc_Set(soTienBanDau.ToString());
            }
        }
    }

    private async void OnXacNhanClicked(object? sender, EventArgs e)
    {
        // The event fires before the page closes; cancelling closes without raising it.
        SoTienXacNhan?.Invoke(_vm.SoTienCuoi);
        await Navigation.PopModalAsync();
    }

    private async void OnHuyClicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
