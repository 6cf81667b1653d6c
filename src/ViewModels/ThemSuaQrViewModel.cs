/*
 * Backs a form that creates or edits a stored transfer QR record: its fields hold the chosen
 * account, the amount, the transfer text, and the text colours, sizes and logo options. Setting
 * QrId from the "id" query starts LoadAsync, which fills the account and suggestion lists. For a
 * stored record it then copies that record into the fields; for id 0 it applies saved default
 * styling and picks an account. GanVaoModel moves field values onto a QrDaTao for both previewing
 * and saving. A preview renders a throwaway record to PNG bytes, which are kept for sharing, while
 * saving writes into the loaded record _qr and navigates back.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Helpers;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.Services;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.ViewModels;

[QueryProperty(nameof(QrId), "id")]
public partial class ThemSuaQrViewModel : BaseViewModel
{
    private readonly DatabaseService _db;
    /// <summary>
    /// Preferences keys read by ApDungSettings and written by LuuSettings; renaming a key leaves
    /// values already stored under the old name unread.
    /// </summary>
    private const string KeyMauSoTien = "qr_mau_sotien";
    private const string KeySizeSoTien = "qr_size_sotien";
    private const string KeyMauGhiChu = "qr_mau_ghichu";
    private const string KeySizeGhiChu = "qr_size_ghichu";
    private const string KeyMauNhan = "qr_mau_nhan";
    private const string KeySizeNhan = "qr_size_nhan";
    private const string KeyHienLogo = "qr_hien_logo";
    private const string KeyDungLogoNH = "qr_dung_logo_nh";
    private const string KeyLogoCaNhan = "qr_logo_canhan";
    private const string KeyMauNganHang = "qr_mau_nganhang";
    private const string KeySizeNganHang = "qr_size_nganhang";
    /// <summary>
    /// Filled by Shell navigation from the "id" query; 0 means a new record, and every change
    /// starts LoadAsync through OnQrIdChanged.
    /// </summary>
    [ObservableProperty] private int qrId;
    [ObservableProperty] private TaiKhoanNganHang? taiKhoanChon;
    /// <summary>
    /// GanVaoModel stores null, zero or negative amounts as null, and SoTienDisplay shows an empty
    /// string for them.
    /// </summary>
    [ObservableProperty] private long? soTien;
    [ObservableProperty] private string? noiDungChuyenTien;
    [ObservableProperty] private string? moTa;
    [ObservableProperty] private string? nhan;
    [ObservableProperty] private bool hienLogo = true;
    [ObservableProperty] private bool dungLogoNganHang = true;
    [ObservableProperty] private string? duongDanLogoCaNhan;
    [ObservableProperty] private bool hienSoTien = true;
    [ObservableProperty] private bool hienNoiDungChuyenTien = true;
    [ObservableProperty] private bool hienTenNganHang = true;
    [ObservableProperty] private bool hienSoTaiKhoan = true;
    [ObservableProperty] private bool hienTenChuTaiKhoan = true;
    /// <summary>
    /// Hex strings; these initial values are the fallbacks ApDungSettings keeps when no preference
    /// has been stored for a key.
    /// </summary>
    [ObservableProperty] private string mauChuSoTien = "#000000";
    [ObservableProperty] private double sizeChuSoTien = 40;
    [ObservableProperty] private string mauChuGhiChu = "#28A745";
    [ObservableProperty] private double sizeChuGhiChu = 35;
    [ObservableProperty] private string mauChuNhan = "#558ED5";
    [ObservableProperty] private double sizeChuNhan = 25;
    [ObservableProperty] private string mauChuNganHang = "#28A745";
    [ObservableProperty] private double sizeChuNganHang = 35;
    [ObservableProperty] private bool laMau;
    [ObservableProperty] private int soThuTuMau;
    [ObservableProperty] private bool moRongBoSung;
    [ObservableProperty] private ImageSource? previewImage;
    [ObservableProperty] private bool daCoPreview;
    /// <summary>
    /// PNG bytes from the last successful preview; ShareAsync writes these bytes, so a share
    /// reflects the last preview, not edits made after it.
    /// </summary>
    private byte[]? _previewBytes;
    private readonly QrImageService _qrImage;
    [ObservableProperty]
    private bool coNoiDungMau;

    public bool DungLogoCaNhan => !DungLogoNganHang;
    /// <summary>
    /// Uses the same bank-or-personal rule as LayLogoBytesAsync but does not look at HienLogo.
    /// </summary>
    public string? LogoPreview => DungLogoNganHang ? TaiKhoanChon?.LogoNganHang : DuongDanLogoCaNhan;
    public Color MauSoTienColor => ToColor(MauChuSoTien);
    public Color MauGhiChuColor => ToColor(MauChuGhiChu);
    public Color MauNganHangColor => ToColor(MauChuNganHang);
    public Color MauNhanColor => ToColor(MauChuNhan);

    /// <summary>
    /// Any string that Color.FromArgb rejects, including null, falls back to black, so a bad stored
    /// colour cannot break the bound colour properties.
    /// </summary>
    private static Color ToColor(string hex)
    {
        try
        { return Color.FromArgb(hex); } catch { return Colors.Black; }
    }


    [RelayCommand]
    private async Task RefreshNoiDungMau()
    {
        await LoadNoiDungMauAsync();
    }
    public bool CoNoiDungChuyenTien => !string.IsNullOrEmpty(NoiDungChuyenTien);
    [RelayCommand]
    private void ClearNoiDung()
    {
        NoiDungChuyenTien = "";
    }
    /// <summary>
    /// The record LuuAsync saves: a new instance for a new code, replaced by the stored record when
    /// LoadAsync finds QrId, so fields that GanVaoModel does not set keep their loaded values.
    /// </summary>
    private QrDaTao _qr = new();
    public ObservableCollection<NoiDungChuyenTienMau> NoiDungMauGoiY { get; } = [];
    public ObservableCollection<TaiKhoanNganHang> TaiKhoans { get; } = [];
    /// <summary>
    /// For example, SoTien 150000 gives "150,000 ₫" under a culture that groups digits with commas.
    /// </summary>
    public string SoTienDisplay => SoTien.HasValue && SoTien > 0 ? $"{SoTien:N0} ₫" : "";

    public ThemSuaQrViewModel(DatabaseService db, QrImageService qrImage)
    {
        _db = db;
        _qrImage = qrImage;
        Title = "Tạo QR";
    }

    /// <summary>
    /// Each QrId change starts a reload without waiting for it to finish.
    /// </summary>
    partial void OnQrIdChanged(int value) => _ = LoadAsync();
    /// <summary>
    /// These hooks run after the generated setters change a value and raise notifications for the
    /// computed properties that read that value, because those properties have no setter of their
    /// own to notify.
    /// </summary>
    partial void OnTaiKhoanChonChanged(TaiKhoanNganHang? value) => OnPropertyChanged(nameof(LogoPreview));
    partial void OnSoTienChanged(long? value) => OnPropertyChanged(nameof(SoTienDisplay));
    partial void OnNoiDungChuyenTienChanged(string? value) => OnPropertyChanged(nameof(CoNoiDungChuyenTien));
    partial void OnDungLogoNganHangChanged(bool value)
    {
        OnPropertyChanged(nameof(DungLogoCaNhan));
        OnPropertyChanged(nameof(LogoPreview));
    }
    partial void OnDuongDanLogoCaNhanChanged(string? value) => OnPropertyChanged(nameof(LogoPreview));
    partial void OnMauChuSoTienChanged(string value) => OnPropertyChanged(nameof(MauSoTienColor));
    partial void OnMauChuGhiChuChanged(string value) => OnPropertyChanged(nameof(MauGhiChuColor));
    partial void OnMauChuNhanChanged(string value) => OnPropertyChanged(nameof(MauNhanColor));
    partial void OnMauChuNganHangChanged(string value) => OnPropertyChanged(nameof(MauNganHangColor));

    /// <summary>
    /// Callers must check TaiKhoanChon for null first, because it is dereferenced here. Text that
    /// is empty or only whitespace becomes null, the transfer text goes through RemoveDiacritics,
    /// and the personal logo path is dropped while the bank logo is selected. The bank name, BIN
    /// and logo are copied onto the record as well.
    /// </summary>
    private void GanVaoModel(QrDaTao qr)
    {
        qr.IdNganHang = TaiKhoanChon!.IdNganHang;
        qr.SoTaiKhoan = TaiKhoanChon.SoTaiKhoan;
        qr.ChuTaiKhoan = TaiKhoanChon.ChuTaiKhoan;
        // For example, 0 or -5 become null, while 50000 stays 50000.
        qr.SoTien = SoTien is > 0 ? SoTien : null;
        qr.NoiDungChuyenTien = string.IsNullOrWhiteSpace(NoiDungChuyenTien)
            ? null : VietnameseHelper.RemoveDiacritics(NoiDungChuyenTien);
        qr.MoTa = string.IsNullOrWhiteSpace(MoTa) ? null : MoTa;
        qr.Nhan = string.IsNullOrWhiteSpace(Nhan) ? null : Nhan;
        qr.HienLogo = HienLogo;
        qr.DungLogoNganHang = DungLogoNganHang;
        qr.DuongDanLogo = DungLogoNganHang ? null : DuongDanLogoCaNhan;
        qr.HienSoTien = HienSoTien;
        qr.HienNoiDungChuyenTien = HienNoiDungChuyenTien;
        qr.HienTenNganHang = HienTenNganHang;
        qr.HienSoTaiKhoan = HienSoTaiKhoan;
        qr.HienTenChuTaiKhoan = HienTenChuTaiKhoan;
        qr.MauChuSoTien = MauChuSoTien;
        qr.SizeChuSoTien = SizeChuSoTien;
        qr.MauChuGhiChu = MauChuGhiChu;
        qr.SizeChuGhiChu = SizeChuGhiChu;
        qr.MauChuNganHang = MauChuNganHang;
        qr.SizeChuNganHang = SizeChuNganHang;
        qr.MauChuNhan = MauChuNhan;
        qr.SizeChuNhan = SizeChuNhan;
        qr.LaMau = LaMau;
        qr.SoThuTuMau = SoThuTuMau;
        qr.TenNganHang = TaiKhoanChon.TenNganHang;
        qr.BinNganHang = TaiKhoanChon.BinNganHang;
        qr.LogoNganHang = TaiKhoanChon.LogoNganHang;
    }

    // --- Commands ------------------------------------------------------
    [RelayCommand]
    private async Task XemTruocAsync()
    {
        // An account is required because GanVaoModel reads it without a null check.
        if (TaiKhoanChon is null)
        {
            await AlertAsync("Thiếu thông tin", "Vui lòng chọn tài khoản nhận.", "OK");
            return;
        }
        try
        {
            IsBusy = true;
            // A fresh record is filled so that previewing never alters _qr before the user saves.
            var qr = new QrDaTao();
            GanVaoModel(qr);

            var logoBytes = await LayLogoBytesAsync(qr);
            // Rendering runs on a thread-pool thread so that the UI stays responsive while the PNG
            // is built.
            var bytes = await Task.Run(() => _qrImage.RenderPng(qr, logoBytes));
            _previewBytes = bytes;
            // The factory builds a new MemoryStream on each request, so the image source can read
            // the same bytes more than once.
            PreviewImage = ImageSource.FromStream(() => new MemoryStream(bytes));
            DaCoPreview = true;
        }
        catch (Exception ex)
        {
            await AlertAsync("Lỗi", "Không thể tạo xem trước: " + ex.Message, "OK");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ShareAsync()
    {
        // Nothing is shared until a preview has produced bytes.
        if (_previewBytes is not { Length: > 0 }) return;
        try
        {
            // A timestamp to the second keeps file names apart between shares; the bank part is
            // empty when no account is selected.
            var name = $"QR_{TaiKhoanChon?.TenNganHang}_{DateTime.Now:yyyyMMddHHmmss}.png";
            var path = Path.Combine(FileSystem.CacheDirectory, name);
            await File.WriteAllBytesAsync(path, _previewBytes);
            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Chia sẻ QR chuyển tiền",
                File = new ShareFile(path)
            });
        }
        catch (Exception ex)
        { await AlertAsync("Lỗi", "Không thể chia sẻ: " + ex.Message, "OK"); }
    }

    /// <summary>
    /// Returns null when the logo is hidden or the source is empty. Otherwise the source is read as
    /// a local file if one exists at that path, or downloaded if it starts with "http"; any other
    /// source gives null. Every exception is swallowed, so the render goes ahead without a logo.
    /// </summary>
    private static async Task<byte[]?> LayLogoBytesAsync(QrDaTao qr)
    {
        if (!qr.HienLogo) return null;
        var src = qr.DungLogoNganHang ? qr.LogoNganHang : qr.DuongDanLogo;
        if (string.IsNullOrEmpty(src)) return null;
        try
        {
            if (File.Exists(src)) return await File.ReadAllBytesAsync(src);
            if (src.StartsWith("http"))
            {
                using var http = new HttpClient();
                return await http.GetByteArrayAsync(src);
            }
        }
        catch { }
        return null;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Suggestions are refreshed on every load, not only the first.
        await LoadNoiDungMauAsync();
        // Giữ lại tài khoản người dùng đã chọn trên form (nếu có)
        int? idTkDangChon = TaiKhoanChon?.Id;

        // The account list is rebuilt, so the previous selection is matched again by Id; if no
        // account matches, TaiKhoanChon becomes null.
        var list = await _db.GetTaiKhoansAsync();
        TaiKhoans.Clear();
        foreach (var t in list) TaiKhoans.Add(t);

        // Ưu tiên giữ lựa chọn hiện tại; nếu không có thì tài khoản mặc định
        if (idTkDangChon is { } id and not 0)
            TaiKhoanChon = TaiKhoans.FirstOrDefault(x => x.Id == id);

        // QrId 0 means a new code: the saved default styling is applied on the first load (no account
        // chosen yet), and the default account is selected unless one is already chosen. Otherwise
        // the stored record replaces the form fields.
        if (QrId != 0)
        {
            // If no record is found, the fields and the title are left as they were.
            var qr = await _db.GetQrByIdAsync(QrId);
            if (qr != null)
            {
                _qr = qr;
                Title = "Sửa QR";
                SoTien = qr.SoTien;
                NoiDungChuyenTien = qr.NoiDungChuyenTien;
                MoTa = qr.MoTa;
                Nhan = qr.Nhan;
                HienLogo = qr.HienLogo;
                DungLogoNganHang = qr.DungLogoNganHang;
                DuongDanLogoCaNhan = qr.DuongDanLogo;
                HienSoTien = qr.HienSoTien;
                HienNoiDungChuyenTien = qr.HienNoiDungChuyenTien;
                HienTenNganHang = qr.HienTenNganHang;
                HienSoTaiKhoan = qr.HienSoTaiKhoan;
                HienTenChuTaiKhoan = qr.HienTenChuTaiKhoan;
                MauChuSoTien = qr.MauChuSoTien;
                SizeChuSoTien = qr.SizeChuSoTien;
                MauChuGhiChu = qr.MauChuGhiChu;
                SizeChuGhiChu = qr.SizeChuGhiChu;
                MauChuNganHang = qr.MauChuNganHang;
                SizeChuNganHang = qr.SizeChuNganHang;
                MauChuNhan = qr.MauChuNhan;
                SizeChuNhan = qr.SizeChuNhan;
                LaMau = qr.LaMau;
                SoThuTuMau = qr.SoThuTuMau;
                // The account is matched by bank id and account number, not by stored Id; if
                // nothing matches, the selection is null and preview or save will ask for an
                // account.
                TaiKhoanChon = TaiKhoans.FirstOrDefault(x =>
                    x.IdNganHang == qr.IdNganHang && x.SoTaiKhoan == qr.SoTaiKhoan);
            }
        }
        else
        {
            // A null previous selection means this is the first load of a new form, so a later
            // reload does not overwrite styling the user has already changed.
            if (idTkDangChon is null) ApDungSettings();
            // Prefers the first account flagged LaMacDinh, then the first account; with an empty
            // list the selection stays null.
            TaiKhoanChon ??= TaiKhoans.FirstOrDefault(x => x.LaMacDinh) ?? TaiKhoans.FirstOrDefault();
        }
    }
    private async Task LoadNoiDungMauAsync()
    {
        // Asks the database for 5 suggestions; CoNoiDungMau then tells the view whether any came
        // back.
        var list = await _db.GetNoiDungMauTopAsync(5);
        NoiDungMauGoiY.Clear();
        foreach (var item in list)
            NoiDungMauGoiY.Add(item);

        CoNoiDungMau = NoiDungMauGoiY.Count > 0;
    }

    [RelayCommand]
    private async Task MoQuanLyNoiDungMauAsync()
    {
        await Shell.Current.GoToAsync("NoiDungChuyenKhoanMau");
    }

    [RelayCommand]
    private void ChonNoiDungMau(NoiDungChuyenTienMau? m)
    {
        // A null parameter is ignored and the current text is kept.
        if (m is null) return;

        NoiDungChuyenTien = m.NoiDung;
    }

    // --- Settings mặc định cho QR mới -------------------------------------
    private void ApDungSettings()
    {
        // Each read uses the current field value as its default, so a key that was never saved
        // keeps the initializer value.
        MauChuSoTien = Preferences.Get(KeyMauSoTien, MauChuSoTien);
        SizeChuSoTien = Preferences.Get(KeySizeSoTien, SizeChuSoTien);
        MauChuGhiChu = Preferences.Get(KeyMauGhiChu, MauChuGhiChu);
        SizeChuGhiChu = Preferences.Get(KeySizeGhiChu, SizeChuGhiChu);
        MauChuNganHang = Preferences.Get(KeyMauNganHang, MauChuNganHang);
        SizeChuNganHang = Preferences.Get(KeySizeNganHang, SizeChuNganHang);
        MauChuNhan = Preferences.Get(KeyMauNhan, MauChuNhan);
        SizeChuNhan = Preferences.Get(KeySizeNhan, SizeChuNhan);
        HienLogo = Preferences.Get(KeyHienLogo, HienLogo);
        DungLogoNganHang = Preferences.Get(KeyDungLogoNH, DungLogoNganHang);
        DuongDanLogoCaNhan = Preferences.Get(KeyLogoCaNhan, DuongDanLogoCaNhan);
    }

    [RelayCommand]
    private void LuuSettings()
    {
        Preferences.Set(KeyMauSoTien, MauChuSoTien);
        Preferences.Set(KeySizeSoTien, SizeChuSoTien);
        Preferences.Set(KeyMauGhiChu, MauChuGhiChu);
        Preferences.Set(KeySizeGhiChu, SizeChuGhiChu);
        Preferences.Set(KeyMauNganHang, MauChuNganHang);
        Preferences.Set(KeySizeNganHang, SizeChuNganHang);
        Preferences.Set(KeyMauNhan, MauChuNhan);
        Preferences.Set(KeySizeNhan, SizeChuNhan);
        Preferences.Set(KeyHienLogo, HienLogo);
        Preferences.Set(KeyDungLogoNH, DungLogoNganHang);
        // An empty personal logo path is not written, so a path stored earlier stays in place.
        if (!string.IsNullOrEmpty(DuongDanLogoCaNhan))
            Preferences.Set(KeyLogoCaNhan, DuongDanLogoCaNhan);
        // The alert is not awaited, so the command returns while the alert is still showing.
        _ = AlertAsync("Đã lưu", "Đã lưu cấu hình làm mặc định cho lần sau.", "OK");
    }

    [RelayCommand]
    private async Task ChonLogoCaNhanAsync()
    {
        try
        {
            var file = await MediaPicker.Default.PickPhotoAsync();
            if (file is null) return;

            // The photo is copied to a fixed file name, so each pick overwrites the file that any
            // stored path pointing here refers to.
            var dest = Path.Combine(FileSystem.AppDataDirectory, "logo_canhan.png");
            // The using blocks close both streams before the path is assigned and used.
            using (var src = await file.OpenReadAsync())
            using (var dst = File.Create(dest))
            {
                await src.CopyToAsync(dst);
            }

            DuongDanLogoCaNhan = dest;
            // Choosing a personal logo switches off bank-logo mode, and the change hooks then
            // refresh LogoPreview and DungLogoCaNhan.
            DungLogoNganHang = false;
        }
        catch (Exception ex)
        { await AlertAsync("Lỗi", "Không thể chọn ảnh: " + ex.Message, "OK"); }
    }

    [RelayCommand]
    private async Task ChonMauAsync(string? loai)
    {
        // loai chooses which colour to edit; an unknown value opens the picker at "#000000", and
        // the switch below ignores whatever is picked.
        var mauHienTai = loai switch
        {
            "sotien" => MauChuSoTien,
            "ghichu" => MauChuGhiChu,
            "nganhang"  => MauChuNganHang,
            "nhan"   => MauChuNhan,
            _        => "#000000"
        };

        // The popup is shown on the page of the first window; if there is no page, the command
        // does nothing.
        var page = Application.Current?.Windows[0]?.Page;
        if (page is null) return;

        var popup = new ColorPickerPopup(mauHienTai);
        await page.ShowPopupAsync(popup);

        // An empty result leaves every colour unchanged.
        var mauMoi = popup.MauDaChon;
        if (!string.IsNullOrEmpty(mauMoi))
        {
            switch (loai)
            {
                case "sotien": MauChuSoTien = mauMoi; break;
                case "ghichu": MauChuGhiChu = mauMoi; break;
                case "nganhang":  MauChuNganHang  = mauMoi; break;
                case "nhan":   MauChuNhan   = mauMoi; break;
            }

            OnPropertyChanged(nameof(MauSoTienColor));
            OnPropertyChanged(nameof(MauGhiChuColor));
            OnPropertyChanged(nameof(MauNganHangColor));
            OnPropertyChanged(nameof(MauNhanColor));
        }
    }

    [RelayCommand]
    private async Task LuuAsync()
    {
        if (TaiKhoanChon is null)
        { await AlertAsync("Thiếu thông tin", "Vui lòng chọn tài khoản nhận.", "OK"); return; }
        // Writes into _qr, which holds the loaded record when editing, saves it, and then goes
        // back one page.
        GanVaoModel(_qr);
        await _db.SaveQrAsync(_qr);
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private async Task HuyAsync() => await Shell.Current.GoToAsync("..");
}
