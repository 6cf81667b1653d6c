using Microsoft.Extensions.DependencyInjection;
using TaoQRChuyenTien.ViewModels;

namespace TaoQRChuyenTien.Views
{
    public partial class ThemSuaQrPage : ContentPage
    {
        private readonly ThemSuaQrViewModel _vm;
        private bool _daLoad;

        public ThemSuaQrPage(ThemSuaQrViewModel vm)
        {
            InitializeComponent();
            BindingContext = _vm = vm;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Lần đầu: LoadAsync (tạo/ load QrId). Các lần sau (quay lại từ Máy tính)
            // chỉ cần làm mới nội dung mẫu theo giao dịch/số tiền vừa cập nhật.
            if (_daLoad) { await _vm.RefreshNoiDungMauCommand.ExecuteAsync(null); return; }
            // Set before awaiting so a reappearance during loading does not start a second load.
            _daLoad = true;
            await _vm.LoadAsync();
        }

        private async void OnMoMayTinhClicked(object? sender, EventArgs e)
        {
            // Mở máy tính dạng modal phủ trên form (không rời khỏi form tạo/sửa QR).
            var page = new MayTinhPage(
                Handler!.MauiContext!.Services.GetRequiredService<MayTinhViewModel>(),
                _vm.SoTien ?? 0);
            // A confirmed amount of zero or less clears the amount to null instead of storing it,
            // so only positive values become the transfer amount.
            page.SoTienXacNhan += soTien => _vm.SoTien = soTien > 0 ? soTien : null;
            await Navigation.PushModalAsync(new NavigationPage(page));
        }
    }
}
