/*
 * Sends a password-reset code request for the entered email and then moves to the new-password
 * page. The trimmed email and language "vi" are posted as JSON to the confirmation-code endpoint.
 * On success, EmailEntered is raised, a notice is shown, and PageDatMatKhauMoi is pushed; its
 * PasswordReset event raises EmailEntered again with the same email. SetBusy wraps the request so
 * the send button stays disabled while it runs, and ParseError turns a failed response body into
 * alert text.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

public partial class PageQuenMatKhau : ContentPage
{
    /// <summary>
    /// Serialized with default options, so the JSON keys are exactly Email and NgonNgu.
    /// </summary>
    class YeuCauMaXacNhan
    {
        public string Email { get; set; } = "";
        public string NgonNgu { get; set; } = "";
    }

    public event Action<string>? EmailEntered;

    public PageQuenMatKhau()
    {
        InitializeComponent();
    }

    async void OnGuiClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtEmail.Text))
        {
            await DisplayAlertAsync("Thiếu thông tin",
                "Vui lòng nhập email đã đăng ký.", "OK");
            return;
        }

        var payload = new YeuCauMaXacNhan
        {
            Email = txtEmail.Text.Trim(),
            NgonNgu = "vi"
        };
        try
        {
            SetBusy(true);

            var json = JsonSerializer.Serialize(payload);
            using var client = new HttpClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(
                ApiConfig.BaseUrl + "YeuCauMaXacNhanDoiMatKhau", content);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                EmailEntered?.Invoke(payload.Email);
                await DisplayAlertAsync("Đã gửi",
                    "Mã xác nhận đã được gửi tới email của bạn.", "OK");
                var pageMoi = new PageDatMatKhauMoi(payload.Email);
                pageMoi.PasswordReset += () => EmailEntered?.Invoke(payload.Email);
                await Navigation.PushAsync(pageMoi);
            }
            else
            {
                await DisplayAlertAsync("Lỗi", ParseError(body), "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Gửi yêu cầu thất bại:\n" + ex.Message, "OK");
        }
        finally
        {
            // Runs after success, an error response or an exception, so the button is always
            // re-enabled once busy was set.
            SetBusy(false);
        }
    }

    void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        btnGui.IsEnabled = !busy;
    }

    static string ParseError(string body)
    {
        try
        {
            var api = JsonSerializer.Deserialize<ApiError>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Property matching ignores case, so the body {"Message":"x"} shows "x"; invalid JSON
            // or an empty message falls through to the raw body.
            if (!string.IsNullOrEmpty(api?.message)) return api!.message!;
        }
        catch { }
        // An empty or whitespace body gives the generic message instead of a blank alert.
        return string.IsNullOrWhiteSpace(body) ? "Có lỗi xảy ra." : body;
    }

    class ApiError
    {
        public string? message { get; set; }
    }
}
