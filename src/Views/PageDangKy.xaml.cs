/*
 * Registration page: it checks the required fields, posts them as JSON to the "DangKyMobile"
 * endpoint under ApiConfig.BaseUrl, and on a success status raises Registered with the username
 * before popping itself off the navigation stack. SetBusy wraps only the network call, so the
 * spinner shows and the submit button stays disabled until the request ends, whatever the outcome.
 * On a failed status, the server's message field is shown if the body parses; otherwise the raw
 * body is shown. The page also toggles password masking and opens a web signup page in the
 * browser.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Controls;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

public partial class PageDangKy : ContentPage
{
    /// <summary>
    /// Starts false, so both password entries begin masked; the toggle flips them together.
    /// </summary>
    private bool _passwordVisible = false;

    /// <summary>
    /// Raised with the trimmed username only after a success status, before the alert and the pop,
    /// so subscribers run while this page is still on the stack.
    /// </summary>
    public event Action<string>? Registered;

    public PageDangKy()
    {
        InitializeComponent();
    }

    // ── ĐĂNG KÝ ──
    private async void OnDangKyClicked(object sender, EventArgs e)
    {
        // Checks stop at the first failure. Phone and display name are optional. The match check
        // compares untrimmed text, so "abc " and "abc" count as different.
        if (string.IsNullOrWhiteSpace(txtTenDangNhap.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập tên đăng nhập.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(txtEmail.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập email.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(txtMatKhau.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin", "Vui lòng nhập mật khẩu.", "OK");
            return;
        }
        if (txtMatKhau.Text != txtNhacLaiMatKhau.Text)
        {
            await DisplayAlertAsync("Lỗi", "Hai mật khẩu không khớp.", "OK");
            return;
        }

        var username = txtTenDangNhap.Text.Trim();
        var email    = txtEmail.Text.Trim();
        var password = txtMatKhau.Text.Trim();
        // Optional entries may hold null; they become "" so the payload never carries null.
        var phone    = txtSoDienThoai.Text?.Trim() ?? "";
        var name     = txtTenHienThi.Text?.Trim() ?? "";

        var payload = new DangKyRequest
        {
            TenDangNhap = username,
            Email       = email,
            MatKhau     = password,
            SoDienThoai = phone,
            TenThat     = name,
            NgonNgu     = "vi",
            MaPhanMem   = "com.nornetro.taoqrchuyentien"
        };

        try
        {
            SetBusy(true);

            // Uses default serializer options, so JSON property names are the C# names exactly,
            // e.g. "TenDangNhap".
            var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            // A non-success status does not throw; only transport or read failures reach the outer
            // catch.
            var response = await client.PostAsync(ApiConfig.BaseUrl + "DangKyMobile", content);
            var raw = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                Registered?.Invoke(payload.TenDangNhap);
                await DisplayAlertAsync("Thành công", "Đăng ký thành công. Bạn có thể đăng nhập ngay.", "OK");
                await Navigation.PopAsync();
            }
            else
            {
                // If parsing throws or message is empty, the raw body is shown as is. Parsing is
                // case-insensitive, so {"Message":"x"} still yields "x".
                string msg = raw;
                try
                {
                    var err = System.Text.Json.JsonSerializer.Deserialize<ApiError>(raw, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (!string.IsNullOrEmpty(err?.message)) msg = err.message;
                }
                catch { }
                await DisplayAlertAsync("Đăng ký thất bại", msg, "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Đăng ký thất bại:\n" + ex.Message, "OK");
        }
        finally
        {
            // Validation returns happen before SetBusy(true), so only the request path needs this
            // reset.
            SetBusy(false);
        }
    }

    // ── TOGGLE PASSWORD VISIBILITY ──
    private void OnTogglePasswordClicked(object sender, EventArgs e)
    {
        _passwordVisible = !_passwordVisible;
        // Masking is the inverse of the visible flag.
        txtMatKhau.IsPassword = !_passwordVisible;
        txtNhacLaiMatKhau.IsPassword = !_passwordVisible;
        if (sender is Button b)
            b.Text = _passwordVisible ? "●" : "☉";
    }

    // ── ĐĂNG KÝ WEB ──
    private async void OnDangKyWebClicked(object sender, EventArgs e)
    {
        try
        {
            await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync("https://nornetro.example/dang-ky");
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
        btnDangKy.IsEnabled = !busy;
    }

    private class DangKyRequest
    {
        public string TenDangNhap { get; set; } = "";
        public string Email { get; set; } = "";
        public string MatKhau { get; set; } = "";
        public string SoDienThoai { get; set; } = "";
        public string TenThat { get; set; } = "";
        public string NgonNgu { get; set; } = "";
        public string MaPhanMem { get; set; } = "";
    }

    /// <summary>
    /// Lowercase properties rely on the case-insensitive option used when parsing error bodies.
    /// </summary>
    private class ApiError
    {
        public string? message { get; set; }
        public int code { get; set; }
        public string? data { get; set; }
    }
}
