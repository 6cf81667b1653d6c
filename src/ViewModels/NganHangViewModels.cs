/*
 * Two view models back two pages. One lists the user's bank accounts from the local database and
 * opens the add/edit route. It also fetches the bank list from the API, either on demand or
 * automatically when the local bank table is empty. The other manages transfer-content templates:
 * it adds, edits and deletes them, and moves them up or down by swapping their SoThuTu values.
 * Both get their data through DatabaseService. They refill their get-only observable collections
 * in place, so bound lists keep the same instance.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Helpers;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.Services;

namespace TaoQRChuyenTien.ViewModels;

/// <summary>
/// ViewModel cho NganHangPage - quản lý các tài khoản ngân hàng
/// </summary>
public partial class NganHangViewModel : BaseViewModel
{
    private readonly DatabaseService _db;
    private readonly ApiService _api;

    public ObservableCollection<TaiKhoanNganHang> TaiKhoans { get; } = new();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isRefreshing;

    public NganHangViewModel(DatabaseService db, ApiService api)
    {
        _db = db;
        _api = api;
        Title = "Ngân hàng của tôi";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // If a load is already running, it returns at once but still clears IsRefreshing, so a
        // refresh spinner started by RefreshAsync stops.
        if (IsBusy) { IsRefreshing = false; return; }
        try
        {
            IsBusy = true;
            var countNH = await _db.CountNganHangAsync();
            // Banks are fetched from the API only when the local bank table has none, and with
            // alerts turned off.
            if (countNH == 0)
            {
                await DongBoNganHangTuApiAsync(thongBao: false);
            }
            await LoadTaiKhoansAsync();
        }
        finally
        {
            IsBusy = false;
            IsRefreshing = false;
        }
    }

    private async Task LoadTaiKhoansAsync()
    {
        // Blank or whitespace search text shows every account; any other text runs the database
        // search.
        var ds = string.IsNullOrWhiteSpace(SearchText)
            ? await _db.GetTaiKhoansAsync()
            : await _db.TimTaiKhoanAsync(SearchText);

        // The collection is cleared and refilled rather than replaced, because the property is
        // get-only.
        TaiKhoans.Clear();
        foreach (var tk in ds)
            TaiKhoans.Add(tk);
    }

    [RelayCommand]
    private async Task SearchAsync() => await LoadTaiKhoansAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Set before LoadAsync, which resets it both in its finally block and on its early return.
        IsRefreshing = true;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CapNhatNganHangTuApiAsync() => await DongBoNganHangTuApiAsync(thongBao: true);

    private async Task DongBoNganHangTuApiAsync(bool thongBao)
    {
        try
        {
            IsBusy = true;
            var ds = await _api.LayDanhSachNganHangAsync();
            // An empty API result leaves local data untouched; only a user-triggered update shows
            // an alert.
            if (ds.Count == 0)
            {
                if (thongBao)
                    await AlertAsync("Thông báo", "API không trả về ngân hàng nào.", "OK");
                return;
            }
            await _db.UpsertNganHangsAsync(ds);
            if (thongBao)
                await AlertAsync("Hoàn tất", $"Đã cập nhật {ds.Count} ngân hàng.", "OK");
        }
        catch (Exception ex)
        {
            // On the automatic path, errors are swallowed, so LoadAsync still goes on to load the
            // accounts.
            if (thongBao)
                await AlertAsync("Lỗi", "Không thể cập nhật: " + ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ThemTaiKhoanAsync() =>
        await Shell.Current.GoToAsync("ThemSuaTaiKhoan");

    [RelayCommand]
    private async Task SuaTaiKhoanAsync(TaiKhoanNganHang? tk)
    {
        if (tk is null) return;
        // Editing uses the same route as adding and passes the account Id as a query parameter.
        await Shell.Current.GoToAsync($"ThemSuaTaiKhoan?id={tk.Id}");
    }

    [RelayCommand]
    private async Task XoaTaiKhoanAsync(TaiKhoanNganHang? tk)
    {
        if (tk is null) return;
        if (!await ConfirmAsync("Xóa tài khoản", $"Xóa tài khoản {tk.SoTaiKhoan} ({tk.TenNganHang})?", "Đồng ý", "Hủy")) return;
        // The row is removed from the database and then from the collection, with no reload.
        await _db.DeleteTaiKhoanAsync(tk);
        TaiKhoans.Remove(tk);
    }
}

/// <summary>
/// ViewModel cho NoiDungChuyenKhoanMauPage - quản lý mẫu nội dung chuyển khoản
/// </summary>
public partial class NoiDungChuyenKhoanMauViewModel : BaseViewModel
{
    private readonly DatabaseService _db;

    public ObservableCollection<NoiDungChuyenTienMau> DanhSach { get; } = new();

    [ObservableProperty]
    private string noiDungMoi = string.Empty;

    public NoiDungChuyenKhoanMauViewModel(DatabaseService db)
    {
        _db = db;
        Title = "Mẫu nội dung chuyển khoản";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var list = await _db.GetNoiDungMauAsync();
        DanhSach.Clear();
        foreach (var m in list)
            DanhSach.Add(m);
    }

    [RelayCommand]
    private async Task ThemAsync()
    {
        if (string.IsNullOrWhiteSpace(NoiDungMoi))
        {
            await AlertAsync("Thiếu nội dung", "Vui lòng nhập nội dung mẫu.", "OK");
            return;
        }

        // The next order number is one past the highest in the loaded list. For example, 1, 2, 5
        // gives 6, and an empty list gives 1.
        var stt = DanhSach.Count == 0 ? 1 : DanhSach.Max(x => x.SoThuTu) + 1;
        // The content is trimmed and stripped of diacritics before it is saved.
        await _db.SaveNoiDungMauAsync(new NoiDungChuyenTienMau
        {
            NoiDung = VietnameseHelper.RemoveDiacritics(NoiDungMoi.Trim()),
            SoThuTu = stt
        });
        NoiDungMoi = string.Empty;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SuaAsync(NoiDungChuyenTienMau? m)
    {
        if (m is null) return;
        // The prompt is shown on Shell.Current, or else on the first window's page; with neither,
        // nothing happens.
        var page = Shell.Current ?? Application.Current?.Windows[0].Page;
        if (page is null) return;
        var newValue = await page.DisplayPromptAsync("Sửa mẫu", "Nội dung:", "OK", "Cancel", initialValue: m.NoiDung);
        // Cancelling or entering blank text leaves the template unchanged.
        if (string.IsNullOrWhiteSpace(newValue)) return;
        m.NoiDung = VietnameseHelper.RemoveDiacritics(newValue.Trim());
        await _db.SaveNoiDungMauAsync(m);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task XoaAsync(NoiDungChuyenTienMau? m)
    {
        if (m is null) return;
        if (!await ConfirmAsync("Xóa mẫu", "Xóa \"" + m.NoiDung + "\"?", "Đồng ý", "Hủy")) return;
        await _db.DeleteNoiDungMauAsync(m);
        DanhSach.Remove(m);
    }

    [RelayCommand]
    private async Task LenAsync(NoiDungChuyenTienMau? m)
    {
        if (m is null) return;
        var idx = DanhSach.IndexOf(m);
        // Index 0 (already first) or -1 (not in the list) does nothing.
        if (idx <= 0) return;
        // The template swaps SoThuTu with the one above it; for example, 3 and 2 become 2 and 3.
        // Both are saved, then the list is reloaded.
        var tren = DanhSach[idx - 1];
        (m.SoThuTu, tren.SoThuTu) = (tren.SoThuTu, m.SoThuTu);
        await _db.SaveNoiDungMauAsync(m);
        await _db.SaveNoiDungMauAsync(tren);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task XuongAsync(NoiDungChuyenTienMau? m)
    {
        if (m is null) return;
        var idx = DanhSach.IndexOf(m);
        // The last item, or one not found, is ignored.
        if (idx < 0 || idx >= DanhSach.Count - 1) return;
        // Mirrors LenAsync but swaps with the item below.
        var duoi = DanhSach[idx + 1];
        (m.SoThuTu, duoi.SoThuTu) = (duoi.SoThuTu, m.SoThuTu);
        await _db.SaveNoiDungMauAsync(m);
        await _db.SaveNoiDungMauAsync(duoi);
        await LoadAsync();
    }
}
