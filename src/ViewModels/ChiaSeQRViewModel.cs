/*
 * Lists the saved QR templates from the database, narrowed by a search keyword, and shares one
 * template as a rendered PNG. Typing in the search box schedules a reload after a 400 ms pause.
 * LoadAsync and ShareQrAsync both use IsBusy, so a reload that arrives while a share is running is
 * dropped. Sharing first checks the license, then gets the logo bytes, renders the PNG on a
 * background thread, writes it to the cache directory, records the share in the database and opens
 * the system share sheet.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.Services;

namespace TaoQRChuyenTien.ViewModels;

public partial class ChiaSeQRViewModel : BaseViewModel
{
    private readonly DatabaseService _db;
    private readonly QrImageService _qrImage;
    private readonly LicenseService _license;

    public ObservableCollection<QrDaTao> DanhSachQr { get; } = new();
    [ObservableProperty] bool isRefreshing;
    [ObservableProperty] string searchText = "";
    CancellationTokenSource? _searchCts;

    public ChiaSeQRViewModel(DatabaseService db, QrImageService qrImage, LicenseService license)
    {
        _db = db;
        _qrImage = qrImage;
        _license = license;
        Title = "Chia sẻ QR";
    }

    // ── Load / Refresh / Search ───────────────────────────────────────────────

    partial void OnSearchTextChanged(string value)
    {
        // Cancelling the previous token makes its pending delay throw. Only the last keystroke in
        // a 400 ms burst leads to a reload.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, token);
                if (token.IsCancellationRequested) return;
                // LoadAsync changes the bound collection, so it is sent back to the main thread
                // from the background task.
                await MainThread.InvokeOnMainThreadAsync(LoadAsync);
            }
            catch (TaskCanceledException) { }
        });
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A load requested while another load or a share is running is dropped, not queued; the
        // refresh spinner is stopped here since a share does not reset it.
        if (IsBusy) { IsRefreshing = false; return; }
        try
        {
            IsBusy = true;
            var list = await _db.GetQrMauAsync();

            // Lọc theo từ khóa
            var kw = (SearchText ?? "").Trim().ToLower();
            if (!string.IsNullOrEmpty(kw))
            {
                list = list.Where(x =>
                    (x.TenNganHang      ?? "").ToLower().Contains(kw) ||
                    x.SoTaiKhoan.ToLower().Contains(kw) ||
                    (x.ChuTaiKhoan      ?? "").ToLower().Contains(kw) ||
                    (x.NoiDungChuyenTien ?? "").ToLower().Contains(kw) ||
                    (x.Nhan             ?? "").ToLower().Contains(kw)).ToList();
            }

            // The collection is cleared and refilled in place because the property is get-only,
            // and the UI stays bound to this one instance.
            DanhSachQr.Clear();
            foreach (var item in list)
                DanhSachQr.Add(item);
        }
        finally
        {
            IsBusy    = false;
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    async Task SearchAsync() => await LoadAsync();

    [RelayCommand]
    async Task RefreshAsync()
    {
        // The spinner is turned on before the load. LoadAsync turns it off either in its finally
        // block or in its busy early return.
        IsRefreshing = true;
        await LoadAsync();
    }

    // ── Tạo QR ───────────────────────────────────────────────────────────────

    [RelayCommand]
    async Task TaoQrAsync()
    {
        await Shell.Current.GoToAsync("ThemSuaQr");
    }

    // ── Chia sẻ 1 QR ─────────────────────────────────────────────────────────

    [RelayCommand]
    async Task ShareQrAsync(QrDaTao qr)
    {
        if (qr is null) return;

        // Kiểm tra license
        var lic = await _license.KiemTraNeuCanAsync();
        // A null result lets the share go ahead. Only a result whose DuocPhep is false stops it.
        if (lic is not null && !lic.DuocPhep)
        {
            await XuLyLicenseLoi(lic);
            return;
        }

        try
        {
            IsBusy = true;

            // Lấy logo bytes nếu có
            byte[]? logo = await LayLogoBytesAsync(qr);

            // Tạo QR PNG
            var png = await Task.Run(() => _qrImage.RenderPng(qr, logo));

            // Lưu ra file tạm để chia sẻ
            var fileName = $"QR_{qr.TenNganHang}_{DateTime.Now:yyyyMMddHHmmss}.png";
            // The file name carries a timestamp to the second, so shares made in different seconds
            // write separate files in the cache directory.
            var path     = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllBytesAsync(path, png);

            // The share count is updated before the share sheet opens, so it still increases if
            // the user closes the sheet without sharing.
            await _db.UpdateLanShareAsync(qr.Id);

            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Chia sẻ QR chuyển tiền",
                File  = new ShareFile(path)
            });
        }
        catch (Exception ex)
        {
            // A failure in any step, from reading the logo to opening the share sheet, ends up in
            // this alert.
            await AlertAsync("Lỗi", $"Không thể chia sẻ QR: {ex.Message}", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Helper ────────────────────────────────────────────────────────────────

    async Task XuLyLicenseLoi(LicenseResult lic)
    {
        // For login-required and expired, an alert is shown and the app goes to login. A network
        // error is passed over silently, and any other status shows a generic alert. In every case
        // the caller stops the share.
        switch (lic.Status)
        {
            case LicenseStatus.CanDangNhap:
            case LicenseStatus.HetHan:
                await AlertAsync("Cần đăng nhập / gia hạn",
                    lic.Message ?? "Vui lòng đăng nhập hoặc gia hạn để tiếp tục.", "OK");
                App.GoToLogin();
                break;
            case LicenseStatus.LoiMang:
                break;
            default:
                await AlertAsync("Lỗi",
                    lic.Message ?? "Không kiểm tra được bản quyền.", "OK");
                break;
        }
    }

    static async Task<byte[]?> LayLogoBytesAsync(QrDaTao qr)
    {
        if (!qr.HienLogo) return null;
        // DungLogoNganHang decides whether the bank logo path or the custom logo path is used.
        var path = qr.DungLogoNganHang ? qr.LogoNganHang : qr.DuongDanLogo;
        if (string.IsNullOrEmpty(path)) return null;

        try
        {
            // A local file is tried first, then a string starting with "http" is downloaded.
            // Anything else, or any failure, returns null, and null is what gets passed to
            // RenderPng.
            if (File.Exists(path))
                return await File.ReadAllBytesAsync(path);
            else if (path.StartsWith("http"))
            {
                using var http = new System.Net.Http.HttpClient();
                return await http.GetByteArrayAsync(path);
            }
        }
        catch { }
        return null;
    }
}
