/*
 * Exercises the QR create and edit form from end to end: content suggestions, the template flag,
 * the colour popup, a personal logo, preview, sharing, saving, editing by id, saved default
 * settings, and the calculator page that fills in the amount. MoFormAsync opens the form from the
 * QR list tab and waits for an account to be picked, which later steps rely on.
 */
using DienThoaiGia;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.ViewModels;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.Tests;

public class ThemSuaQrTests
{
    static async Task<(ThemSuaQrPage, ThemSuaQrViewModel)> MoFormAsync(DienThoai dt)
    {
        var ds = await dt.MoTabAsync("QR đã tạo");
        DienThoai.BamToolbar(ds, "Thêm");
        var form = await dt.ChoTrangAsync<ThemSuaQrPage>();
        var vm = (ThemSuaQrViewModel)form.BindingContext;
        await DienThoai.ChoAsync(() => vm.TaiKhoanChon != null);
        return (form, vm);
    }

    /// <summary>
    /// Finds a colour swatch by its tap gesture's CommandParameter, for example sotien for the
    /// amount text colour.
    /// </summary>
    static Border OMau(Page form, string loai) =>
        form.Tim<Border>(b => b.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => loai.Equals(g.CommandParameter)));

    [Fact]
    public Task TaoQrDayDu_XemTruocChiaSeLuuSuaVaLuuCauHinh() => MoApp.Chay(async dt =>
    {
        var tk = await dt.ThemTaiKhoanAsync();
        await dt.Db().SaveNoiDungMauAsync(new NoiDungChuyenTienMau { NoiDung = "Tien nha", SoThuTu = 1 });
        var (form, vm) = await MoFormAsync(dt);
        Assert.Equal(tk.Id, vm.TaiKhoanChon!.Id);

        form.O("Số tiền").Text = "150000";
        // Waits for the template added earlier to appear as a suggestion chip.
        await DienThoai.ChoAsync(() => vm.CoNoiDungMau);
        var chips = form.Tim<CollectionView>(c => c.ItemsSource == vm.NoiDungMauGoiY);
        DienThoai.Cham((View)DienThoai.Dong(chips, vm.NoiDungMauGoiY[0]));
        Assert.Equal("Tien nha", vm.NoiDungChuyenTien);
        form.O("Xin cảm ơn").Text = "Cam on";
        // At this point the only Switch still off is the template toggle.
        form.Tim<Switch>(s => s.IsToggled == false).IsToggled = true; // QR mẫu
        Assert.True(vm.LaMau);

        // Màu qua ColorPickerPopup.
        DienThoai.Cham(OMau(form, "sotien"));
        // The popup is found as the page whose modal stack contains a ColorPickerPopup.
        var popup = await dt.ChoTrangAsync(p => p.Navigation.ModalStack.Count > 0 && DienThoai.Tim<ColorPickerPopup>(p).Any());
        popup.O("#RRGGBB").Text = "#FF0000";
        DienThoai.Bam(popup, "Chọn");
        await DienThoai.ChoAsync(() => vm.MauChuSoTien == "#FF0000");

        // Logo riêng qua chọn ảnh.
        var anh = Path.Combine(dt.ThuMuc, "anh.png");
        // The bundled logo is copied into the test folder, and AnhDeChon makes the fake image
        // picker return that path.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "logo.png"), anh);
        dt.AnhDeChon = anh;
        // The personal-logo option is chosen before picking the image, and the next asserts expect
        // this to turn off the bank logo.
        form.Tim<RadioButton>(r => "Logo cá nhân".Equals(r.Content)).IsChecked = true;
        DienThoai.Bam(form, "Chọn ảnh logo cá nhân");
        await DienThoai.ChoAsync(() => vm.DuongDanLogoCaNhan != null);
        Assert.False(vm.DungLogoNganHang);
        Assert.True(File.Exists(vm.LogoPreview));

        DienThoai.Bam(form, "Xem trước");
        await DienThoai.ChoAsync(() => vm.DaCoPreview);
        // 0x89 is the first byte of the PNG signature, so the preview holds PNG data.
        using (var png = await ((StreamImageSource)vm.PreviewImage!).Stream(CancellationToken.None))
            Assert.Equal(0x89, png.ReadByte());

        DienThoai.Bam(form, "📤 Chia sẻ QR");
        await DienThoai.ChoAsync(() => dt.DaChiaSe.Count == 1);
        var file = ((ShareFileRequest)dt.DaChiaSe[0]).File!.FullPath;
        Assert.EndsWith(".png", file);
        Assert.True(new FileInfo(file).Length > 1000);

        // The settings are stored as the default before saving, and the new form opened later is
        // expected to start with them.
        DienThoai.Bam(form, "⚙ Lưu cấu hình làm mặc định");
        DienThoai.Bam(form, "Lưu");
        await dt.ChoTrangAsync<QrDaTaoPage>();
        var qr = (await dt.Db().GetQrDaTaosAsync())[0];
        Assert.Equal((150000L, "Tien nha", "Cam on", true, "#FF0000", false, anh.Length > 0),
            (qr.SoTien!.Value, qr.NoiDungChuyenTien, qr.Nhan, qr.LaMau, qr.MauChuSoTien, qr.DungLogoNganHang, qr.DuongDanLogo != null));

        // Sửa (?id=) cập nhật đúng dòng đó.
        await dt.Shell!.GoToAsync($"ThemSuaQr?id={qr.Id}");
        form = await dt.ChoTrangAsync<ThemSuaQrPage>();
        vm = (ThemSuaQrViewModel)form.BindingContext;
        // Waits for the stored amount and account to load before editing, so the loaded value does
        // not overwrite the new one.
        await DienThoai.ChoAsync(() => vm.SoTien == 150000 && vm.TaiKhoanChon != null);
        form.O("Số tiền").Text = "200000";
        DienThoai.Bam(form, "Lưu");
        await dt.ChoTrangAsync<QrDaTaoPage>();
        Assert.Equal(200000, (await dt.Db().GetQrByIdAsync(qr.Id))!.SoTien);
        // Saving an edit updates the existing row, and no second QR is created.
        Assert.Single(await dt.Db().GetQrDaTaosAsync());

        // QR mới bắt đầu với cấu hình đã lưu.
        var tk2 = await dt.ThemTaiKhoanAsync(macDinh: false, so: "999");
        (form, vm) = await MoFormAsync(dt);
        // The new form picks up the colour and personal logo that were saved as the default
        // earlier.
        Assert.Equal("#FF0000", vm.MauChuSoTien);
        Assert.Equal(anh.Length > 0, vm.DuongDanLogoCaNhan != null);
        Assert.False(vm.DungLogoNganHang);

        // Bảng màu mở với màu đang có trên các thanh trượt.
        DienThoai.Cham(OMau(form, "sotien"));
        popup = await dt.ChoTrangAsync(p => p.Navigation.ModalStack.Count > 0 && DienThoai.Tim<ColorPickerPopup>(p).Any());
        // #FF0000 is shown on the three sliders as red 255, green 0, blue 0.
        Assert.Equal(new[] { 255.0, 0, 0 }, DienThoai.Tim<Slider>(popup).Select(s => s.Value));
        DienThoai.Bam(popup, "Hủy");
        await dt.ChoTrangAsync<ThemSuaQrPage>();

        // Tải lại form giữ tài khoản đã chọn và màu đã sửa.
        form.Tim<Picker>(_ => true).SelectedItem = vm.TaiKhoans.First(x => x.Id == tk2.Id);
        vm.MauChuNhan = "#123456";
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal((tk2.Id, "#123456"), (vm.TaiKhoanChon!.Id, vm.MauChuNhan));
    });

    [Fact]
    public Task MayTinh_OkDuaSoTienVeForm_HuyGiuNguyen() => MoApp.Chay(async dt =>
    {
        await dt.ThemTaiKhoanAsync();
        var (form, vm) = await MoFormAsync(dt);

        DienThoai.Bam(form, "±");
        var mt = await dt.ChoTrangAsync<MayTinhPage>();
        // The keys 1, 2, . and 5 enter 12.5, and with NhanNghin on, OK returns 12.5 × 1000 =
        // 12500.
        foreach (var k in new[] { "1", "2", ".", "5" }) DienThoai.Bam(mt, k);
        Assert.True(((MayTinhViewModel)mt.BindingContext).NhanNghin);
        DienThoai.Bam(mt, "OK");
        await dt.ChoTrangAsync<ThemSuaQrPage>();
        Assert.Equal(12500, vm.SoTien);

        DienThoai.Bam(form, "±");
        mt = await dt.ChoTrangAsync<MayTinhPage>();
        // Reopening the calculator starts from the current amount, 12500.
        Assert.Equal("12500", ((MayTinhViewModel)mt.BindingContext).BieuThuc);
        foreach (var k in new[] { "C", "9", "×", "3", "−", "8", "÷", "4" }) DienThoai.Bam(mt, k);
        // C clears, then 9 × 3 − 8 ÷ 4 gives 27 − 2 = 25, so × and ÷ are applied before −, whereas
        // working left to right would give 4.75.
        Assert.Equal("25", ((MayTinhViewModel)mt.BindingContext).KetQua);
        DienThoai.Bam(mt, "Hủy");
        await dt.ChoTrangAsync<ThemSuaQrPage>();
        // Cancel leaves the amount at 12500.
        Assert.Equal(12500, vm.SoTien);
    });
}
