/*
 * Shows app details and the signed-in member's account, and runs the server calls tied to that
 * account: loading the profile, uploading the local SQLite database as a backup, and restoring the
 * latest backup over it. Each network call builds its URL from ApiConfig values and creates its
 * own HttpClient. All of them except the update check send ApiConfig.Token in a "token" header.
 * Each long operation calls SetBusy(true) and clears it in a finally block, so the spinner stops
 * on success, early return or exception. Restore closes the DatabaseService connection before
 * overwriting the file, then quits the app so the next launch opens the new file.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

public partial class ThongTinPage : ContentPage
{
    /// <summary>
    /// Holds the profile from the latest response. It becomes null when the body deserializes to
    /// null, and stays unchanged when the request fails or throws.
    /// </summary>
    private ThanhVienMobile? _thanhVien;
    private readonly DatabaseService _db;
    /// <summary>
    /// Shared by every deserialization here so JSON keys match DTO properties regardless of letter
    /// case; for example, "tenThat" fills TenThat.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // ─── Khởi tạo ───────────────────────────────────
    public ThongTinPage(DatabaseService db)
    {
        InitializeComponent();
        _db = db;
        CapNhatThongTinUngDung();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so coming back to this page after logging in or renewing
        // reloads the account panel.
        await CapNhatThongTinThanhVienAsync();
    }

    // ─── Thông tin ứng dụng (local) ─────────────────
    private void CapNhatThongTinUngDung()
    {
        lblTenUngDung.Text = AppInfo.Current.Name;
        lblPhienBanUngDung.Text = AppInfo.Current.VersionString;
        lblBanQuyenUngDung.Text = $"© {DateTime.Now.Year} tordaBex";
        lblWebsiteUngDung.Text = "https://nornetro.example";
    }

    // ─── API: thông tin tài khoản ───────────────────
    // GET ThongTinThanhVienMobile?NgonNgu=&MaPhanMem=  +  header token
    private async Task CapNhatThongTinThanhVienAsync()
    {
        // When logged out, only the sign-in prompt shows and no request is sent; the account
        // labels keep whatever they held before.
        if (!ApiConfig.DaDangNhap)
        {
            lblChuaDangNhap.IsVisible = true;
            panelTaiKhoan.IsVisible = false;
            panelSaoLuu.IsVisible = false;
            return;
        }

        try
        {
            SetBusy(true);
            string url = $"{ApiConfig.BaseUrl}ThongTinThanhVienMobile" +
                         $"?NgonNgu={ApiConfig.NgonNgu}&MaPhanMem={ApiConfig.MaPhanMem}";

            using var client = new HttpClient();
            // The server reads the session from a custom header named token, not from an
            // Authorization header.
            client.DefaultRequestHeaders.Add("token", ApiConfig.Token);

            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            // Unauthorized or Forbidden means the stored token is no longer accepted. The session
            // is cleared and the user is sent to login with no alert.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                   or System.Net.HttpStatusCode.Forbidden)
            {
                ApiConfig.DangXuat();
                App.GoToLogin();
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                await DisplayAlert("Lỗi", ParseError(body), "OK");
                return;
            }

            _thanhVien = JsonSerializer.Deserialize<ThanhVienMobile>(body, JsonOpts);
            // A body that is the JSON literal null yields null here, and the panels keep their
            // previous visibility and text.
            if (_thanhVien == null) return;

            lblChuaDangNhap.IsVisible = false;
            panelTaiKhoan.IsVisible = true;
            panelSaoLuu.IsVisible = true;

            // Missing fields become empty strings so a value from an earlier load is not left on a
            // label.
            lblTen.Text = _thanhVien.TenThat ?? "";
            lblTenDangNhap.Text = _thanhVien.TenDangNhap ?? "";
            lblSoDienThoai.Text = _thanhVien.SoDienThoai ?? "";
            lblEmail.Text = _thanhVien.Email ?? "";
            lblBanQuyen.Text = _thanhVien.ThongTinBanQuyen ?? "";
        }
        catch (Exception ex)
        {
            // Network failures and malformed JSON both end here; finally still clears the spinner.
            await DisplayAlert("Lỗi", "Không tải được thông tin tài khoản:\n" + ex.Message, "OK");
        }
        finally { SetBusy(false); }
    }

    // ─── API: sao lưu / phục hồi ────────────────────
    // POST UploadFileBackup?FileName=&MaPhanMem=&PhienBan=&NgonNgu=  body = file .db (raw bytes)
    private async void OnBackupClicked(object sender, EventArgs e)
    {
        // The backup source is the live database file; if it doesn't exist there is nothing to
        // upload.
        string dbPath = DatabaseService.DbPath;
        if (!File.Exists(dbPath))
        {
            await DisplayAlert("Lỗi", "Không tìm thấy file dữ liệu.", "OK");
            return;
        }

        string? tempFile = null;
        try
        {
            SetBusy(true);
            // Ticks give each attempt a distinct name, used both for the cache copy and as the
            // FileName query value.
            string fileName = $"DBMain{DateTime.Now.Ticks}.db";

            // copy ra file tạm cho an toàn (tránh database đang ghi giữa chừng)
            tempFile = Path.Combine(FileSystem.CacheDirectory, fileName);
            File.Copy(dbPath, tempFile, overwrite: true);

            string url = $"{ApiConfig.BaseUrl}UploadFileBackup" +
                         $"?FileName={fileName}&MaPhanMem={ApiConfig.MaPhanMem}" +
                         $"&PhienBan={ApiConfig.PhienBan}&NgonNgu={ApiConfig.NgonNgu}";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("token", ApiConfig.Token);

            // The whole copy is read into memory and sent as the raw request body, not as a
            // multipart form.
            byte[] fileContent = await File.ReadAllBytesAsync(tempFile);
            using var content = new ByteArrayContent(fileContent);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-sqlite3");

            var response = await client.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();

            // Every non-success status, including 401, is reported as a failed backup; unlike the
            // profile load, this does not sign the user out.
            if (response.IsSuccessStatusCode)
                await DisplayAlert("Hoàn tất", "Sao lưu thành công.", "OK");
            else
                await DisplayAlert("Lỗi", "Sao lưu thất bại:\n" + ParseError(body), "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Lỗi", "Sao lưu thất bại:\n" + ex.Message, "OK");
        }
        finally
        {
            // Deleting the temp copy is best effort, also when the upload throws; a failure here
            // must not turn a finished upload into an error alert.
            if (tempFile != null) try { File.Delete(tempFile); } catch { }
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs four steps: fetch metadata for the latest backup, ask for confirmation, download to a
    /// cache file, then close the database and copy the download over its file. Every exit before
    /// the copy leaves the current database as it was.
    /// </summary>
    private async void OnRestoreClicked(object sender, EventArgs e)
    {
        string? tempDownload = null;
        try
        {
            SetBusy(true);

            // Bước 1: hỏi thông tin bản sao lưu cuối
            string checkUrl = ApiConfig.BaseUrl + "LayThongTinFileBackupCuoi" +
                              $"?MaPhanMem={ApiConfig.MaPhanMem}&PhienBan={ApiConfig.PhienBan}&NgonNgu={ApiConfig.NgonNgu}";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("token", ApiConfig.Token);

            // Only the status is checked here, so the alert shows the status code and not a
            // message parsed from the body.
            var checkResponse = await client.GetAsync(checkUrl);
            if (!checkResponse.IsSuccessStatusCode)
            {
                await DisplayAlert("Lỗi", $"Không kết nối được server ({checkResponse.StatusCode}).", "OK");
                return;
            }

            string checkBody = await checkResponse.Content.ReadAsStringAsync();
            // Server trả "" hoặc "null" khi chưa có bản sao lưu
            if (string.IsNullOrWhiteSpace(checkBody) || checkBody.Trim() == "null" || checkBody.Trim() == "{}")
            {
                await DisplayAlert("Không có dữ liệu", "Không tìm thấy bản sao lưu gần nhất.", "OK");
                return;
            }

            BackupOnline? info = null;
            // Malformed JSON is swallowed so it reaches the same invalid-backup alert as a missing
            // Link.
            try { info = JsonSerializer.Deserialize<BackupOnline>(checkBody, JsonOpts); } catch { }
            if (info == null || string.IsNullOrEmpty(info.Link))
            {
                await DisplayAlert("Lỗi", "Bản sao lưu trống hoặc không hợp lệ.", "OK");
                return;
            }

            // Bước 2: xác nhận - ghi đè sẽ mất dữ liệu hiện tại
            string ghiChuPhienBan = string.IsNullOrEmpty(info.PhienBanBackup) ? "" : $" (Phiên bản {info.PhienBanBackup})";
            bool ok = await DisplayAlert("Phục hồi dữ liệu?",
                $"Phục hồi bản sao lưu lúc {info.BackupLuc:dd/MM/yyyy HH:mm:ss}{ghiChuPhienBan}?\n\n" +
                "⚠ Dữ liệu hiện tại sẽ bị GHI ĐÈ. App sẽ thoát sau khi phục hồi, bạn cần mở lại.",
                "Phục hồi", "Hủy");
            // Cancelling returns before any download, so nothing on disk has changed.
            if (!ok) return;

            // Bước 3: tải file về RA FILE TẠM trước, KHÔNG đụng đến file database thật
            // để đảm bảo tải xong hoàn toàn mới tiến hành thay thế
            tempDownload = Path.Combine(
                FileSystem.CacheDirectory,
                $"DBRestore{DateTime.Now.Ticks}.db");

            // The same client is used, so the token header also goes with the download. A
            // non-success status makes GetStreamAsync throw, which lands in the catch block with
            // the database untouched.
            using (var fileStream = await client.GetStreamAsync(info.Link))
            using (var outFile = File.Create(tempDownload))
                await fileStream.CopyToAsync(outFile);

            // A zero-byte download is rejected here, so an empty file never replaces the database.
            if (!File.Exists(tempDownload) || new FileInfo(tempDownload).Length == 0)
            {
                await DisplayAlert("Lỗi", "Không tải được file sao lưu.", "OK");
                return;
            }

            // Bước 4: đóng kết nối DB trước khi ghi đè file, để SQLite không còn giữ
            // kết nối tới file cũ làm hỏng file mới.
            await _db.CloseAsync();

            // The copy runs only after the connection is closed. Nothing here reopens it, which is
            // why the app quits below.
            File.Copy(tempDownload, DatabaseService.DbPath, overwrite: true);
            // Early, best-effort removal of the download; finally tries again if this fails.
            try { File.Delete(tempDownload); } catch { }

            await DisplayAlert("Hoàn tất", "Phục hồi thành công. App sẽ thoát, vui lòng mở lại.", "OK");

            // Thoát app để mở kết nối database mới ở lần mở kế tiếp
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                Environment.Exit(0);
            else
                Application.Current?.Quit();
        }
        catch (Exception ex)
        {
            // Errors from the metadata request, the download, the close or the copy all arrive
            // here.
            await DisplayAlert("Lỗi", "Phục hồi thất bại:\n" + ex.Message, "OK");
        }
        finally
        {
            // A download that failed or came back empty leaves no temp file behind either.
            if (tempDownload != null) try { File.Delete(tempDownload); } catch { }
            SetBusy(false);
        }
    }

    // ─── Action Menu, buttons ───────────────────────
    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        // Reloads the profile on demand, with the same logged-in check and spinner as OnAppearing.
        await CapNhatThongTinThanhVienAsync();
    }

    private void OnDangNhapTapped(object sender, TappedEventArgs e)
    {
        App.GoToLogin();
    }

    private async void OnDoiMatKhauClicked(object sender, EventArgs e)
    {
        await MoLinkAsync("https://nornetro.example/doi-mat-khau");
    }

    private async void OnDangXuatClicked(object sender, EventArgs e)
    {
        // Shell.Current is tried first. Without a Shell, the first window's page hosts the prompt;
        // with neither, the tap does nothing.
        Page? page = Shell.Current ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null) return;
        bool ok = await page.DisplayAlert("Đăng xuất",
            "Đăng xuất khỏi tài khoản? Bạn sẽ được chuyển về màn hình đăng nhập.", "Đăng xuất", "Hủy");
        if (ok)
        {
            // The session is cleared before navigating, so the login page starts without a token.
            ApiConfig.DangXuat();
            App.GoToLogin();
        }
    }

    private async void OnGiaHanTapped(object sender, TappedEventArgs e)
    {
        // Renewal needs an account, so a logged-out user gets an alert instead of the renewal
        // page.
        if (!ApiConfig.DaDangNhap)
        {
            await DisplayAlert("Cần đăng nhập", "Vui lòng đăng nhập trước.", "OK");
            return;
        }
        await Navigation.PushAsync(new PageGiaHan());
    }

    private async void OnKiemTraCapNhatTapped(object sender, TappedEventArgs e)
    {
        try
        {
            SetBusy(true);
            // The version is sent without dots, so 1.2.3 becomes 123. No token header is added for
            // this request.
            string url = $"{ApiConfig.BaseUrl}CheckUpdate" +
                         $"?ProductCode={ApiConfig.MaPhanMem}" +
                         $"&ProductVersion={AppInfo.Current.VersionString.Replace(".", "")}" +
                         $"&NgonNgu={ApiConfig.NgonNgu}";

            using var client = new HttpClient();
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            // A failed response is shown as already up to date, not as an error.
            if (!response.IsSuccessStatusCode)
            {
                await DisplayAlert("Thông báo", "Ứng dụng đã ở phiên bản mới nhất.", "OK");
                return;
            }

            var update = JsonSerializer.Deserialize<UpdateInfo>(body, JsonOpts);
            // Without a NewVersion value, the app treats itself as current.
            if (update == null || string.IsNullOrEmpty(update.NewVersion))
            {
                await DisplayAlert("Thông báo", "Ứng dụng đã ở phiên bản mới nhất.", "OK");
                return;
            }

            // Có bản cập nhật -> mở kho ứng dụng để tải
            bool di = await DisplayAlert($"Có bản cập nhật: {update.NewVersion}",
                $"Nội dung cập nhật:\n{update.UpdateContent}\n\nMở kho ứng dụng để tải bản mới?",
                "Mở kho", "Để sau");
            // Only an explicit "Mở kho" choice opens the store; "Để sau" just closes the prompt.
            if (di) await MoKhoUngDungAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Lỗi", "Kiểm tra cập nhật thất bại:\n" + ex.Message, "OK");
        }
        finally { SetBusy(false); }
    }

    private async void OnHuongDanTapped(object sender, TappedEventArgs e)
    {
        await MoLinkAsync("https://nornetro.example/tao-qr-chuyen-tien/huong-dan");
    }

    private async void OnWebsiteUngDungTapped(object sender, TappedEventArgs e)
    {
        // Opens whatever the website label shows, as set in CapNhatThongTinUngDung.
        await MoLinkAsync(lblWebsiteUngDung.Text);
    }

    private async void OnKhoUngDungTapped(object sender, TappedEventArgs e)
    {
        await MoKhoUngDungAsync();
    }

    private void OnCaiDatHeThongTapped(object sender, TappedEventArgs e)
    {
        AppInfo.Current.ShowSettingsUI();  // mở Cài đặt hệ thống của thiết bị
    }

    private async void OnWebsiteContactClicked(object sender, EventArgs e)
    {
        await MoLinkAsync("https://nornetro.example");
    }

    private async void OnEmailClicked(object sender, EventArgs e)
    {
        // Without a mail composer, the tap does nothing and no message is shown.
        if (!Email.Default.IsComposeSupported) return;
        var message = new EmailMessage
        {
            Subject = "[Tạo QR Chuyển tiền] Liên hệ hỗ trợ",
            Body = "",
            BodyFormat = EmailBodyFormat.PlainText,
            To = new List<string> { "quanly@nornetro.example" }
        };
        await Email.Default.ComposeAsync(message);
    }

    private void OnPhoneClicked(object sender, EventArgs e)
    {
        // Devices without a phone dialer skip the call silently.
        if (PhoneDialer.Default.IsSupported)
            PhoneDialer.Default.Open("+84900000000");
    }

    private async void OnTaiWindowsClicked(object sender, EventArgs e)
        => await MoLinkAsync("https://apps.microsoft.com/detail/YOUR_STORE_ID");

    private async void OnTaiMacClicked(object sender, EventArgs e)
        => await MoLinkAsync("https://nornetro.example/tao-qr-chuyen-tien/macos");

    private async void OnTaiIosClicked(object sender, EventArgs e)
        => await MoLinkAsync("https://apps.apple.com/app/idXXXXXXXXX");

    private async void OnTaiAndroidClicked(object sender, EventArgs e)
        => await MoLinkAsync("https://play.google.com/store/apps/details?id=com.nornetro.taoqrchuyentien");

    private async void OnZaloClicked(object sender, EventArgs e)
        => await MoLinkAsync("https://zalo.me/0900000000");

    private async Task MoLinkAsync(string? url)
    {
        // A failure to launch the browser becomes an alert instead of escaping into the async void
        // handlers that call this.
        try { await Browser.Default.OpenAsync(url!, BrowserLaunchMode.SystemPreferred); }
        catch (Exception ex) { await DisplayAlert("Lỗi", "Không mở được link:\n" + ex.Message, "OK"); }
    }

    private async Task MoKhoUngDungAsync()
    {
        // Android gets the Play Store page for this app's package name. Every other platform gets
        // the App Store home page, not a specific listing.
        string url = DeviceInfo.Current.Platform == DevicePlatform.Android
            ? "https://play.google.com/store/apps/details?id=" + AppInfo.Current.PackageName
            : "https://apps.apple.com";
        await MoLinkAsync(url);
    }

    // ─── Helpers ────────────────────────────────────
    private void SetBusy(bool busy)
    {
        // Both properties are toggled so the indicator is hidden completely when idle, not just
        // stopped.
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
    }

    /// <summary>
    /// Prefers the message field of a JSON error body, so {"message":"Expired"} gives "Expired". If
    /// the body isn't that shape or the message is empty, it returns the raw body, or a generic
    /// text when the body is blank.
    /// </summary>
    private static string ParseError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiError>(body, JsonOpts);
            if (!string.IsNullOrEmpty(err?.message)) return err!.message!;
        }
        catch { }
        return string.IsNullOrWhiteSpace(body) ? "Có lỗi xảy ra." : body;
    }

    // ════════════════════════════════════════════════
    //  DTO
    // ════════════════════════════════════════════════
    private class ThanhVienMobile
    {
        public string? TenThat { get; set; }
        public string? TenDangNhap { get; set; }
        public string? Email { get; set; }
        public string? SoDienThoai { get; set; }
        public string? ThongTinBanQuyen { get; set; }
        public string? CapDo { get; set; }
        public string? MaCapDo { get; set; }
    }

    private class BackupOnline
    {
        /// <summary>
        /// Shown in the restore prompt as dd/MM/yyyy HH:mm:ss; if the JSON lacks it, it stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime BackupLuc { get; set; }
        /// <summary>
        /// Defaults to empty, so a missing link fails the IsNullOrEmpty check in restore.
        /// </summary>
        public string Link { get; set; } = "";
        public string? PhienBanBackup { get; set; }
    }

    private class UpdateInfo
    {
        public string? NewVersion { get; set; }
        public string? UpdateContent { get; set; }
    }

    private class ApiError
    {
        /// <summary>
        /// Lower-case to match the JSON key, though the case-insensitive options would also match
        /// Message.
        /// </summary>
        public string? message { get; set; }
    }
}
