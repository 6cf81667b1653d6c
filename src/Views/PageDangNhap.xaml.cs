/*
 * Login page: it checks the two entry fields, posts a JSON login request, and sends the reply down
 * one of three paths. On success, the token from the body is stored in ApiConfig, and then either
 * LoggedIn fires or the main app opens when nothing is subscribed. An error reply with code -7
 * carries a nested JSON notice: if that notice holds a temporary token, the token is stored and
 * the renewal page is pushed; otherwise an alert is shown. SetBusy wraps the request, so neither
 * the button nor the Enter key can start a second login while one is pending.
 */
using Microsoft.Maui.ApplicationModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

/// <summary>Trang Đăng nhập.</summary>
public partial class PageDangNhap : ContentPage
{
    /// <summary>Sự kiện gọi khi đăng nhập thành công.</summary>
    public event Action LoggedIn;

    /// <summary>
    /// Used by every deserialization here, so response keys match in any case; for example, a
    /// "Token" key fills the token property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true   // "token" / "Token" / "TOKEN" đều match
    };

    /// <summary>
    /// Serialized with default options, so the JSON keys are these property names exactly as
    /// spelled.
    /// </summary>
    private class DangNhapRequest
    {
        public string TenDangNhap { get; set; } = "";
        public string MatKhau { get; set; } = "";
        public string MaPhanMem { get; set; } = "";
        public string PhienBanHienTai { get; set; } = "";
        public string NgonNgu { get; set; } = "";
        public string FCMKey { get; set; } = "";
    }
    private class KetQuaDangNhap
    {
        public string token { get; set; } = "";
    }
    /// <summary>
    /// Filled from a non-success body; when the body does not parse into this shape, ParseFullError
    /// builds one with the raw text as message and code left at 0.
    /// </summary>
    private class ApiError
    {
        public string? message { get; set; }
        public string? data { get; set; }   // thông báo gia hạn nếu code == -7
        public int code { get; set; }
    }
    private class ThongBaoGiaHan
    {
        public string? Token { get; set; }   // có token tạm → dùng để gia hạn
    }

    public PageDangNhap()
    {
        InitializeComponent();

        lblTieuDe.Text = Microsoft.Maui.ApplicationModel.AppInfo.Current.Name
                       + " - " + Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        // Pre-fills the username saved by the last successful or renewal login.
        txtTenDangNhap.Text = ApiConfig.TenDangNhap;
    }

    /// <summary>
    /// Pressing Enter in the password box follows the same path as the button, and like the
    /// disabled button does nothing while a login is in flight.
    /// </summary>
    private void OnMatKhauCompleted(object sender, EventArgs e)
    {
        if (btnDangNhap.IsEnabled) OnDangNhapClicked(sender, e);
    }

    private async void OnDangNhapClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtTenDangNhap.Text)) {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập tên đăng nhập hoặc email.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(txtMatKhau.Text)) {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập mật khẩu.", "OK");
            return;
        }

        // Both fields are trimmed, so the password is sent without leading or trailing spaces, and
        // this trimmed username is the one stored on success.
        var payload = new DangNhapRequest {
            TenDangNhap = txtTenDangNhap.Text.Trim(),
            MatKhau = txtMatKhau.Text.Trim(),
            MaPhanMem = "com.nornetro.taoqrchuyentien",
            PhienBanHienTai = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
            NgonNgu = "vi",
            FCMKey = ""
        };

        try
        {
            // Set before the request and cleared in finally, so the button comes back after
            // success, an error reply or an exception alike.
            SetBusy(true);
            var json = JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(ApiConfig.BaseUrl + "DangNhapMobile", content);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                await HandleLoginSuccessAsync(body, payload.TenDangNhap);
            }
            else
            {
                // ParseFullError always returns an object, so err.code can be read; a non-JSON
                // body gives code 0 and goes to the generic failure alert.
                var err = ParseFullError(body);
                // code -7 = hết hạn → data chứa JSON thông báo gia hạn (có Token tạm)
                if (err.code == -7 && !string.IsNullOrEmpty(err.data))
                {
                    // The early return still passes through finally, so the busy state is cleared
                    // before the renewal flow continues.
                    await HandleGiaHanAsync(err, payload.TenDangNhap);
                    return;
                }
                await DisplayAlertAsync("Đăng nhập thất bại", err.message ?? "Tên đăng nhập hoặc mật khẩu không đúng.", "OK");
            }
        }
        catch (Exception ex)
        {
            // Network failures and exceptions from HandleLoginSuccessAsync, such as a success body
            // that is not valid JSON, end up here with the exception text.
            await DisplayAlertAsync("Lỗi", "Đăng nhập thất bại:\n" + ex.Message, "OK");
        }
        finally { SetBusy(false); }
    }

    private async Task HandleLoginSuccessAsync(string body, string tenDangNhap)
    {
        var ket = JsonSerializer.Deserialize<KetQuaDangNhap>(body, JsonOpts);

        if (ket == null || string.IsNullOrEmpty(ket.token))
        {
            await DisplayAlert("Lỗi", "Phản hồi đăng nhập không hợp lệ.", "OK");
            return;
        }

        ApiConfig.Token = ket.token;
        ApiConfig.TenDangNhap = tenDangNhap;
        // A subscriber takes over navigation after login; with none, the app's main screen is
        // opened directly.
        if (LoggedIn != null) LoggedIn();
        else App.GoToMainApp();
    }

    private async Task HandleGiaHanAsync(ApiError err, string tenDangNhap)
    {
        ThongBaoGiaHan? thongBao = null;
        try
        {
            // data is itself a JSON string inside the error body, and the caller has already
            // checked that it is non-empty. A parse failure leaves thongBao null, which leads to
            // the generic renewal alert.
            thongBao = JsonSerializer.Deserialize<ThongBaoGiaHan>(err.data!, JsonOpts);
        }
        catch { }

        if (thongBao == null)
        {
            await DisplayAlertAsync("Cần gia hạn", err.message ?? "Tài khoản cần gia hạn. Vui lòng liên hệ hỗ trợ.", "OK");
            return;
        }

        // A token in the notice means renewal is possible: it is stored in ApiConfig before
        // PageGiaHan opens. With no token, the account is reported as not activated.
        if (!string.IsNullOrEmpty(thongBao.Token))
        {
            ApiConfig.Token = thongBao.Token;
            ApiConfig.TenDangNhap = tenDangNhap;
            await Navigation.PushAsync(new PageGiaHan());
        }
        else
        {
            await DisplayAlertAsync("Tài khoản chưa kích hoạt", err.message ?? "Tài khoản chưa kích hoạt hoặc đã hết hạn. Vui lòng liên hệ admin để được hỗ trợ.", "OK");
        }
    }

    private static ApiError ParseFullError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiError>(body, JsonOpts);
            if (err != null) return err;
        }
        catch { }
        // For example, an empty body gives "Có lỗi xảy ra.", and a plain-text body is shown word
        // for word. A body of JSON null also lands here.
        return new ApiError { message = string.IsNullOrWhiteSpace(body) ? "Có lỗi xảy ra." : body };
    }

    private void OnTogglePasswordClicked(object sender, EventArgs e)
    {
        txtMatKhau.IsPassword = !txtMatKhau.IsPassword;
        // The glyph follows the new masking state: "☉" while hidden and "●" while shown.
        if (sender is Button btn)
            btn.Text = txtMatKhau.IsPassword ? "☉" : "●";
    }

    private async void OnDangKyTapped(object sender, TappedEventArgs e)
    {
        var page = new PageDangKy();
        // The registration page reports the new username back to fill this page's field.
        page.Registered += tenDangNhap => txtTenDangNhap.Text = tenDangNhap;
        await Navigation.PushAsync(page);
    }

    private async void OnQuenMatKhauTapped(object sender, TappedEventArgs e)
    {
        var page = new PageQuenMatKhau();
        // The recovery page reports the entered email back to fill the username field.
        page.EmailEntered += email => txtTenDangNhap.Text = email;
        await Navigation.PushAsync(page);
    }

    private async void OnLienHeTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await Browser.Default.OpenAsync("https://nornetro.example/lien-he.html", BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Không mở được web:\n" + ex.Message, "OK");
        }
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        // Disabling the button also blocks OnMatKhauCompleted, which checks IsEnabled.
        btnDangNhap.IsEnabled = !busy;
    }
}
