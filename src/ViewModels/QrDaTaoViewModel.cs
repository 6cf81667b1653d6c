/*
 * Keeps the list of saved QR entries for a page and reloads it from DatabaseService whenever the
 * search text or the filter changes. Every load goes through LoadAsync: it fetches either all
 * entries or a text search, keeps only template entries when that filter is chosen, then replaces
 * the collection's contents. The search and refresh commands and both property-change hooks all
 * lead into it, and the IsBusy guard drops overlapping calls. The add, edit and view commands
 * navigate by Shell route, passing the entry id as a query, and delete asks for confirmation
 * first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;

using CancellationTokenSource = System.Threading.CancellationTokenSource;

namespace TaoQRChuyenTien.ViewModels;

/// <summary>
/// Màn hình QR đã tạo: danh sách QR đã lưu — có tìm kiếm, lọc, thêm, sửa, xóa.
/// </summary>
public partial class QrDaTaoViewModel : BaseViewModel
{
    private readonly DatabaseService _db;

    public ObservableCollection<QrDaTao> DanhSachQr { get; } = [];

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private bool isRefreshing;

    private CancellationTokenSource? _searchCts;

    /// <summary>Lọc: Tất cả / QR Mẫu.</summary>
    public List<string> DanhSachLoc { get; } = ["Tất cả", "QR Mẫu"];

    [ObservableProperty]
    private string locDaChon = "Tất cả";

    public QrDaTaoViewModel(DatabaseService db)
    {
        _db = db;
        Title = "QR đã tạo";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A call that arrives while a load is running is skipped, not queued, so a change made
        // mid-load shows only on the next trigger.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            var ds = string.IsNullOrWhiteSpace(SearchText)
                ? await _db.GetQrDaTaosAsync()
                : await _db.TimQrAsync(SearchText);

            // The filter compares against the literal option text, so it must match the
            // DanhSachLoc entry exactly; any other value leaves the list unfiltered.
            if (LocDaChon == "QR Mẫu")
                ds = ds.Where(x => x.LaMau).ToList();

            DanhSachQr.Clear();
            foreach (var item in ds)
                DanhSachQr.Add(item);
        }
        finally
        {
            // Both flags are reset in finally, so the refresh indicator stops even when the query
            // throws.
            IsBusy = false;
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync() => await LoadAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        await LoadAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Debounce 400 ms — tránh query DB trên mỗi phím bấm.
        _searchCts?.Cancel();
        // Each keystroke cancels the previous token, so only the last change within 400 ms leads
        // to a load.
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, token);
                if (token.IsCancellationRequested) return;
                // LoadAsync changes the bound ObservableCollection, so it is marshalled back to
                // the main thread.
                await MainThread.InvokeOnMainThreadAsync(LoadAsync);
            }
            catch (TaskCanceledException) { }
        });
    }

    partial void OnLocDaChonChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private async Task ThemQrAsync() =>
        await Shell.Current.GoToAsync("ThemSuaQr");

    [RelayCommand]
    private async Task SuaQrAsync(QrDaTao qr)
    {
        if (qr is null) return;
        await Shell.Current.GoToAsync($"ThemSuaQr?id={qr.Id}");
    }

    [RelayCommand]
    private async Task XemQrAsync(QrDaTao qr)
    {
        if (qr is null) return;
        await Shell.Current.GoToAsync($"XemQR?id={qr.Id}");
    }

    [RelayCommand]
    private async Task XoaQrAsync(QrDaTao qr)
    {
        if (qr is null) return;
        if (!await ConfirmAsync("Xóa QR", "Xóa QR này khỏi danh sách?", "Đồng ý", "Hủy"))
            return;

        await _db.DeleteQrAsync(qr);
        // The entry is removed locally after the database delete, so no full reload is needed.
        DanhSachQr.Remove(qr);
    }
}
