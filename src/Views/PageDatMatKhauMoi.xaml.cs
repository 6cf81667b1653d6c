/*
 * Resets the password for the email passed in by sending a confirmation code and new password to
 * the server. The input is checked locally, then posted as JSON to the DatMatKhauMoiMobile
 * endpoint while SetBusy disables the button. On success PasswordReset is raised and the alert
 * shown before navigating back; on failure the server's message, extracted by ParseError, is
 * displayed.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Controls;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

public partial class PageDatMatKhauMoi : ContentPage
{
    private readonly string _email; // Field lưu email

    /// <summary>
    /// Raised only after the server accepts the reset, before the success alert and navigation.
    /// </summary>
    public event Action? PasswordReset;

    public PageDatMatKhauMoi(string email)
    {
        InitializeComponent();
        _email = email; // Lưu email
    }

    private async void OnDatLaiClicked(object sender, EventArgs e)
    {
        // Validation
        if (string.IsNullOrWhiteSpace(txtMaXacNhan.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập mã xác nhận.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(txtMatKhau.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập mật khẩu mới.", "OK");
            return;
        }
        // Compares the untrimmed text, so "abc " and "abc" are rejected as different even though
        // the value sent is trimmed.
        if (txtMatKhau.Text != txtNhacLaiMatKhau.Text)
        {
            await DisplayAlertAsync("Lỗi", "Hai mật khẩu không khớp.", "OK");
            return;
        }

        var request = new DatMatKhauMoi
        {
            Email = _email,
            MaXacNhan = txtMaXacNhan.Text.Trim(),
            MatKhauMoi = txtMatKhau.Text.Trim(),
            NgonNgu = "vi"
        };

        try
        {
            // Hiển thị loading
            SetBusy(true);

            var json = JsonSerializer.Serialize(request);
            using var client = new HttpClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The endpoint name is appended directly, so the URL is only correct if BaseUrl ends
            // with a slash.
            var response = await client.PostAsync(ApiConfig.BaseUrl + "DatMatKhauMoiMobile", content);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                PasswordReset?.Invoke();
                await DisplayAlertAsync("Thành công", "Đổi mật khẩu thành công. Vui lòng đăng nhập lại.", "OK");
                // The page beneath (Quên mật khẩu) is removed first, then this page is popped, so the
                // login screen shows. A second PopAsync after the first would do nothing: a popped
                // page's Navigation no longer reaches the stack.
                Navigation.RemovePage(Navigation.NavigationStack[^2]);
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlertAsync("Lỗi", ParseError(body), "OK");
            }
        }
        catch (Exception ex)
        {
            // Catches network and serialization exceptions and shows their raw message; the
            // finally block still re-enables the button.
            await DisplayAlertAsync("Lỗi", $"Đặt lại mật khẩu thất bại:\n{ex.Message}", "OK");
        }
        finally
        {
            // Ẩn loading
            SetBusy(false);
        }
    }

    // Toggle hiện/ẩn mật khẩu
    private void OnTogglePasswordClicked(object sender, EventArgs e)
    {
        txtMatKhau.IsPassword = !txtMatKhau.IsPassword;
        // Keeps the confirmation field's visibility matched to the main password field.
        txtNhacLaiMatKhau.IsPassword = txtMatKhau.IsPassword;
        
        if (sender is Button btn)
        {
            // The button glyph switches with the current visibility state.
            btn.Text = txtMatKhau.IsPassword ? "☉" : "●";
        }
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        btnDatLai.IsEnabled = !busy;
    }

    /// <summary>
    /// Returns the JSON "message" field when present and non-empty; otherwise the raw body, or a
    /// generic text if the body is blank. For example, a plain-text body "Not found" fails to
    /// deserialize, the exception is swallowed, and "Not found" is returned.
    /// </summary>
    private static string ParseError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiError>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!string.IsNullOrEmpty(err?.message)) return err.message;
        }
        catch { }

        return string.IsNullOrWhiteSpace(body) ? "Có lỗi xảy ra." : body;
    }

    private class DatMatKhauMoi
    {
        public string Email { get; set; } = "";
        public string MaXacNhan { get; set; } = "";
        public string MatKhauMoi { get; set; } = "";
        public string NgonNgu { get; set; } = "";
    }

    /// <summary>
    /// The case-insensitive option also lets a "Message" key fill this property.
    /// </summary>
    private class ApiError { public string? message { get; set; } }
}
