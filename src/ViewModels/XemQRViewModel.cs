/*
 * Shows one saved transfer QR and lets the user share it as a PNG. Setting QrId loads the record,
 * builds the bank and account caption, reads the optional logo, renders the image on a background
 * thread and binds it. The record and rendered bytes are kept in fields, and sharing does nothing
 * until a load has produced both.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.Services;

namespace TaoQRChuyenTien.ViewModels;

[QueryProperty(nameof(QrId), "id")]
public partial class XemQRViewModel : BaseViewModel
{
    private readonly DatabaseService _db;
    private readonly QrImageService _qrImage;
    private byte[] _pngBytes;
    private QrDaTao _qr;

    [ObservableProperty] private int qrId;
    [ObservableProperty] private ImageSource qrImageSource;
    [ObservableProperty] private string thongTinHienThi;

    public XemQRViewModel(DatabaseService db, QrImageService qrImage)
    {
        _db = db;
        _qrImage = qrImage;
        Title = "Xem QR";
    }

    partial void OnQrIdChanged(int value) => _ = LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (QrId == 0) return;
        try
        {
            IsBusy = true;
            _qr = await _db.GetQrByIdAsync(QrId);
            // Returning here still runs the finally block, so IsBusy is cleared.
            if (_qr == null) { await AlertAsync("Lỗi", "Không tìm thấy QR.", "OK"); return; }

            ThongTinHienThi = $"{_qr.TenNganHang} • {_qr.SoTaiKhoan}";

            var logoBytes = await LayLogoBytesAsync(_qr);
            _pngBytes = await Task.Run(() => _qrImage.RenderPng(_qr, logoBytes));

            // The local copy pins the stream factory to this render's bytes, and each call builds
            // a new stream so the image can be read again.
            var captured = _pngBytes;
            QrImageSource = ImageSource.FromStream(() => new MemoryStream(captured));
        }
        catch (Exception ex)
        {
            await AlertAsync("Lỗi", $"Không thể tạo ảnh QR: {ex.Message}", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ShareAsync()
    {
        if (_pngBytes == null || _pngBytes.Length == 0 || _qr == null) return;

        // Tên file có bank + thời gian
        var fileName = $"QR_{_qr.TenNganHang}_{DateTime.Now:yyyyMMddHHmmss}.png";
        // The share sheet takes a file path, so the bytes go to the cache directory first.
        var path = Path.Combine(FileSystem.CacheDirectory, fileName);
        await File.WriteAllBytesAsync(path, _pngBytes);
        await _db.UpdateLanShareAsync(_qr.Id);

        await Share.RequestAsync(new ShareFileRequest
        {
            Title = "Chia sẻ QR chuyển tiền",
            File = new ShareFile(path)
        });
    }

    /// <summary>
    /// Returns null when the logo is hidden, none is set, the value is neither an existing file nor
    /// an http(s) URL, or reading or downloading throws, so the QR then renders without a logo.
    /// </summary>
    private static async Task<byte[]> LayLogoBytesAsync(QrDaTao qr)
    {
        if (!qr.HienLogo || string.IsNullOrEmpty(qr.LogoNganHang)) return null;
        try
        {
            if (File.Exists(qr.LogoNganHang))
                return await File.ReadAllBytesAsync(qr.LogoNganHang);
            if (qr.LogoNganHang.StartsWith("http"))
            {
                using var http = new HttpClient();
                return await http.GetByteArrayAsync(qr.LogoNganHang);
            }
        }
        catch { }
        return null;
    }
}
