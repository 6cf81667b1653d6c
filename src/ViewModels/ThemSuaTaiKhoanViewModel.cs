/*
 * Adds or edits one bank account record. Navigation sets TaiKhoanId from the "id" query value,
 * which starts LoadAsync. LoadAsync fills the bank list and, for a nonzero id, copies the stored
 * account into the bound fields; otherwise it prefills the owner name remembered from the last
 * save. Search text re-filters the visible banks from the full list. Saving validates the fields,
 * writes them onto the held record, saves it and navigates back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;

namespace TaoQRChuyenTien.ViewModels;

[QueryProperty(nameof(TaiKhoanId), "id")]
public partial class ThemSuaTaiKhoanViewModel : BaseViewModel
{
    private readonly DatabaseService _db;
    /// <summary>
    /// Record that LuuAsync writes to: a fresh object for a new account, replaced by the loaded one
    /// when editing.
    /// </summary>
    private TaiKhoanNganHang _taiKhoan = new();

    [ObservableProperty] private int taiKhoanId;
    [ObservableProperty] private string soTaiKhoan = "";
    [ObservableProperty] private string chuTaiKhoan = "";
    [ObservableProperty] private string ghiChu = "";
    [ObservableProperty] private NganHang nganHangChon;
    [ObservableProperty] private bool laMacDinh;
    [ObservableProperty] private string searchNganHang = "";
    [ObservableProperty] private string logoNganHangChon;

    public ObservableCollection<NganHang> NganHangs { get; } = [];
    /// <summary>
    /// Full bank list from the database; NganHangs holds only the filtered subset shown.
    /// </summary>
    private List<NganHang> _allNganHangs = [];

    public ThemSuaTaiKhoanViewModel(DatabaseService db)
    {
        _db = db;
        Title = "Thêm tài khoản";
    }

    /// <summary>
    /// Starts the load without awaiting it; assigning the same id again raises no change and loads
    /// nothing.
    /// </summary>
    partial void OnTaiKhoanIdChanged(int value) => _ = LoadAsync();

    partial void OnNganHangChonChanged(NganHang value)
    {
        // Prefers the local logo file over the remote URL; a null selection clears the logo.
        LogoNganHangChon = value?.LogoLocalPath ?? value?.LogoUrl;
    }

    partial void OnSearchNganHangChanged(string value) => LocNganHang();

    private void LocNganHang()
    {
        // Case-insensitive substring match on short name, full name or code, so "  abc " is
        // searched as "abc"; a blank keyword shows every bank.
        var kw = (SearchNganHang ?? "").Trim().ToLower();
        NganHangs.Clear();
        var filtered = string.IsNullOrEmpty(kw)
            ? _allNganHangs
            : _allNganHangs.Where(x => x.TenVietTat.ToLower().Contains(kw)
                                    || x.TenDayDu.ToLower().Contains(kw)
                                    || x.Code.ToLower().Contains(kw));
        foreach (var item in filtered) NganHangs.Add(item);
    }

    [RelayCommand]
    private void TimNganHang()
    {
        LocNganHang();
        // Picks the first match, or clears the selection when nothing matches.
        NganHangChon = NganHangs.FirstOrDefault();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        _allNganHangs = await _db.GetNganHangsAsync();
        NganHangs.Clear();
        foreach (var nh in _allNganHangs) NganHangs.Add(nh);

        if (TaiKhoanId != 0)
        {
            var tk = await _db.GetTaiKhoanByIdAsync(TaiKhoanId);
            if (tk != null)
            {
                _taiKhoan = tk;
                Title = "Sửa tài khoản";
                SoTaiKhoan = tk.SoTaiKhoan;
                ChuTaiKhoan = tk.ChuTaiKhoan;
                GhiChu = tk.GhiChu ?? "";
                LaMacDinh = tk.LaMacDinh;
                // Stays null if the account's bank is not in the loaded list.
                NganHangChon = _allNganHangs.FirstOrDefault(x => x.Id == tk.IdNganHang);
            }
        }
        else if (string.IsNullOrWhiteSpace(ChuTaiKhoan))
        {
            // Gợi ý tên chủ tài khoản từ lần trước
            ChuTaiKhoan = Preferences.Get(KeyChuTaiKhoanCuoi, "");
        }
    }

    [RelayCommand]
    private async Task LuuAsync()
    {
        // Checks run in this order, and the first missing field shows an alert and stops before
        // the record is touched.
        if (NganHangChon == null) { await AlertAsync("Thiếu thông tin", "Vui lòng chọn ngân hàng.", "OK"); return; }
        if (string.IsNullOrWhiteSpace(SoTaiKhoan)) { await AlertAsync("Thiếu thông tin", "Vui lòng nhập số tài khoản.", "OK"); return; }
        if (string.IsNullOrWhiteSpace(ChuTaiKhoan)) { await AlertAsync("Thiếu thông tin", "Vui lòng nhập tên chủ tài khoản.", "OK"); return; }

        _taiKhoan.IdNganHang = NganHangChon.Id;
        _taiKhoan.SoTaiKhoan = SoTaiKhoan.Trim();
        _taiKhoan.ChuTaiKhoan = ChuTaiKhoan.Trim();
        // A blank note is stored as null rather than as an empty string.
        _taiKhoan.GhiChu = string.IsNullOrWhiteSpace(GhiChu) ? null : GhiChu.Trim();
        _taiKhoan.LaMacDinh = LaMacDinh;

        // Stored before the database save, so the name is remembered even if the save fails.
        Preferences.Set(KeyChuTaiKhoanCuoi, _taiKhoan.ChuTaiKhoan);
        await _db.SaveTaiKhoanAsync(_taiKhoan);
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private async Task HuyAsync() => await Shell.Current.GoToAsync("..");
    private const string KeyChuTaiKhoanCuoi = "chu_tai_khoan_cuoi";
}
