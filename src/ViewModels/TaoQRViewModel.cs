/*
 * Loads the stored accounts into TaiKhoans and picks one, then builds a QrDaTao from that account
 * and the entered fields. TaoQrAsync renders the model to PNG bytes on a background thread and
 * keeps them in _pngBytes, which ShareAsync writes to a cache file and shares. LuuVaoDanhSachAsync
 * saves the same model without rendering. ShareAsync does nothing until a render has succeeded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.Services;

namespace TaoQRChuyenTien.ViewModels;

public partial class TaoQRViewModel : BaseViewModel
{
    private readonly DatabaseService   _db;
    private readonly QrImageService    _qrImage;
    /// <summary>
    /// Holds the last successful render. A failed render leaves the previous bytes in place.
    /// </summary>
    private          byte[]?           _pngBytes;

    [ObservableProperty] private TaiKhoanNganHang? taiKhoanChon;
    [ObservableProperty] private long?             soTien;
    [ObservableProperty] private string?           noiDungChuyenTien;
    [ObservableProperty] private string?           nhan;
    [ObservableProperty] private bool              hienLogo = true;
    [ObservableProperty] private ImageSource?      qrImageSource;
    [ObservableProperty] private bool              daCoQr;

    public ObservableCollection<TaiKhoanNganHang> TaiKhoans { get; } = new();

    public TaoQRViewModel(DatabaseService db, QrImageService qrImage)
    {
        _db      = db;
        _qrImage = qrImage;
        Title    = "Tạo QR";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var list = await _db.GetTaiKhoansAsync();
        TaiKhoans.Clear();
        foreach (var tk in list) TaiKhoans.Add(tk);
        // The account with LaMacDinh set wins, otherwise the first one. An empty list leaves
        // TaiKhoanChon null, so TaoQrAsync shows its alert.
        TaiKhoanChon = list.FirstOrDefault(x => x.LaMacDinh) ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Callers must check TaiKhoanChon first because of the null-forgiving access. Blank or
    /// whitespace text becomes null, and a SoTien of 0 or -5 becomes null too.
    /// </summary>
    private QrDaTao BuildQrModel() => new()
    {
        IdNganHang     = TaiKhoanChon!.IdNganHang,
        SoTaiKhoan     = TaiKhoanChon.SoTaiKhoan,
        ChuTaiKhoan    = TaiKhoanChon.ChuTaiKhoan,
        SoTien         = SoTien is > 0 ? SoTien : null,
        NoiDungChuyenTien = string.IsNullOrWhiteSpace(NoiDungChuyenTien) ? null : NoiDungChuyenTien,
        Nhan           = string.IsNullOrWhiteSpace(Nhan) ? null : Nhan,
        HienLogo       = HienLogo,
        TenNganHang    = TaiKhoanChon.TenNganHang,
        BinNganHang    = TaiKhoanChon.BinNganHang,
        LogoNganHang   = TaiKhoanChon.LogoNganHang,
    };

    [RelayCommand]
    private async Task TaoQrAsync()
    {
        if (TaiKhoanChon is null)
        {
            await AlertAsync("Thiếu thông tin", "Vui lòng chọn tài khoản nhận.", "OK");
            return;
        }
        try
        {
            IsBusy = true;
            var qr = BuildQrModel();

            // Load logo bytes nếu có
            byte[]? logo = await LayLogoBytesAsync(qr);

            // A null logo renders the code without one.
            _pngBytes     = await Task.Run(() => _qrImage.RenderPng(qr, logo));
            var bytes     = _pngBytes; // snapshot để closure không bắt đến field
            // The factory opens a new stream on the same bytes each time it is called, so the
            // image can be read more than once.
            QrImageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
            DaCoQr        = true;
        }
        catch (Exception ex)
        {
            await AlertAsync("Lỗi", $"Không thể tạo QR: {ex.Message}", "OK");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ShareAsync()
    {
        if (_pngBytes is null or { Length: 0 }) return;
        // Naming the file to the second means a share within the same second reuses the path. A
        // null account leaves the bank segment empty.
        var fileName = $"QR_{TaiKhoanChon?.TenNganHang}_{DateTime.Now:yyyyMMddHHmmss}.png";
        var path     = Path.Combine(FileSystem.CacheDirectory, fileName);
        await File.WriteAllBytesAsync(path, _pngBytes);
        await Share.RequestAsync(new ShareFileRequest
        {
            Title = "Chia sẻ QR chuyển tiền",
            File  = new ShareFile(path),
        });
    }

    [RelayCommand]
    private async Task LuuVaoDanhSachAsync()
    {
        // Unlike TaoQrAsync, this returns without an alert when no account is chosen.
        if (TaiKhoanChon is null) return;
        var qr = BuildQrModel();
        await _db.SaveQrAsync(qr);
        await AlertAsync("Đã lưu", "QR đã được lưu vào danh sách.", "OK");
    }

    /// <summary>Lấy bytes logo từ URL hoặc file để nhúng vào giữa QR.</summary>
    private static async Task<byte[]?> LayLogoBytesAsync(QrDaTao qr)
    {
        // Returns null when the logo is turned off or the logo value is empty.
        if (!qr.HienLogo || string.IsNullOrEmpty(qr.LogoNganHang)) return null;
        // If reading the file or downloading fails, the empty catch swallows it and the method
        // falls through to null. A value that is neither an existing file nor starts with "http"
        // also yields null.
        try
        {
            // Nếu là đường dẫn file local
            if (File.Exists(qr.LogoNganHang))
                return await File.ReadAllBytesAsync(qr.LogoNganHang);
            // Nếu là URL thì tải về
            if (qr.LogoNganHang.StartsWith("http"))
            {
                using var http = new HttpClient();
                return await http.GetByteArrayAsync(qr.LogoNganHang);
            }
        }
        catch { /* bỏ qua nếu không đọc được */ }
        return null;
    }
}
