using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Services;

/// <summary>
/// Gọi API server để kiểm tra quyền sử dụng trước khi cho user vào app.
///
/// Endpoint: POST https://api.nornetro.com/api/TruyCapPhanMemMobile
/// Header:    token: &lt;JWT&gt;
/// Body:      { MaPhanMem, PhienBanHienTai, NgonNgu, TenThietBi, FCMKey }
/// 2xx:       { isConHan: bool, NgayHetHan: "yyyy-MM-dd" }
/// non-2xx:   { message: string }
/// Network:   HttpRequestException / TaskCanceledException
/// </summary>
public class LicenseService
{
    /// <summary>
    /// This stores the last completed check as a round-trip ("o") UTC string, so it parses back
    /// with RoundtripKind.
    /// </summary>
    private const string KeyLanCheckCuoi = "license_lan_check_cuoi";
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan ChuKyCheck = TimeSpan.FromHours(6);

    /// <summary>Kiểm tra ngay (không cache).</summary>
    public async Task<LicenseResult> KiemTraAsync()
    {
        // No server call is made when not logged in, and no check time is recorded.
        if (!ApiConfig.DaDangNhap)
            return LicenseResult.CanDangNhap("Vui lòng đăng nhập để tiếp tục sử dụng.");

        var bodyObj = new TruyCapRequest
        {
            MaPhanMem = "com.nornetro.taoqrchuyentien",
            PhienBanHienTai = AppInfo.Current.VersionString,
            NgonNgu = "vi",
            TenThietBi = $"{DeviceInfo.Current.Name} | {DeviceInfo.Current.VersionString}",
            FCMKey = ""
        };
        string body = JsonSerializer.Serialize(bodyObj);

        try
        {
            // A new client is made per call. A 15-second timeout surfaces as TaskCanceledException
            // and is reported as a network error below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("token", ApiConfig.Token);

            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(ApiConfig.BaseUrl + "TruyCapPhanMemMobile", content);
            string json = await resp.Content.ReadAsStringAsync();

            // Every non-2xx code, including server faults, is reported as expired rather than as a
            // network error.
            if (!resp.IsSuccessStatusCode)
                // Mọi mã lỗi: coi như hết hạn.
                return LicenseResult.HetHan(ParseError(json) ?? "Tài khoản không hợp lệ. Vui lòng đăng nhập lại hoặc gia hạn.");

            // Malformed JSON throws here and lands in the catch-all as LoiMang, not Loi. Only a
            // literal null body gives Loi.
            var h = JsonSerializer.Deserialize<HanDungThanhVien>(json, JsonOpts);
            if (h is null)
                return LicenseResult.Loi("Phản hồi server không hợp lệ.");

            if (!h.isConHan)
                return LicenseResult.HetHan("Tài khoản của bạn đã hết hạn. Vui lòng gia hạn để tiếp tục.");

            int? soNgay = null;
            // This counts whole calendar days: an expiry of tomorrow gives 1, today gives 0, and a
            // past date gives a negative number.
            if (h.NgayHetHan.HasValue)
                soNgay = (h.NgayHetHan.Value.Date - DateTime.Now.Date).Days;

            return LicenseResult.ConHan(soNgay);
        }
        catch (Exception ex)
        {
            // Lỗi mạng (DNS, timeout, ...).
            return LicenseResult.LoiMang(ex.Message);
        }
    }

    /// <summary>
    /// Kiểm tra theo chu kỳ 6h để tiết kiệm data khi user mở qua mở lại.
    /// Trả về null nếu chưa đến giờ check.
    /// </summary>
    public async Task<LicenseResult?> KiemTraNeuCanAsync()
    {
        // Còn hạn dùng thử → bỏ qua, không gọi API license.
        if (TrialService.ConHanDungThu()) return null;

        var raw = Preferences.Get(KeyLanCheckCuoi, null);
        // A missing or unparsable stored time forces a check now.
        if (DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && (DateTime.UtcNow - last) < ChuKyCheck)
            return null;
        var res = await KiemTraAsync();
        // Only a result that grants use stores the time, so the next six hours skip the check. A
        // refusal or a network failure leaves it unchanged, so the next share asks again.
        if (res.DuocPhep)
            Preferences.Set(KeyLanCheckCuoi, DateTime.UtcNow.ToString("o"));
        return res;
    }

    // ===== Helpers =====

    private static string? ParseError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiError>(body, JsonOpts);
            if (!string.IsNullOrEmpty(err?.message)) return err!.message;
        }
        catch { }
        // With no message field, the raw body is shown to the user, which may be non-JSON text.
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }

    // ===== Request/response DTOs =====

    private class TruyCapRequest
    {
        public string MaPhanMem { get; set; } = "";
        public string PhienBanHienTai { get; set; } = "";
        public string NgonNgu { get; set; } = "";
        public string TenThietBi { get; set; } = "";
        public string FCMKey { get; set; } = "";
    }

    private class HanDungThanhVien
    {
        /// <summary>
        /// The lowercase names match the JSON because matching is case-insensitive.
        /// </summary>
        public bool isConHan { get; set; }
        public DateTime? NgayHetHan { get; set; }
    }

    private class ApiError
    {
        public string? message { get; set; }
    }
}

public class LicenseResult
{
    public LicenseStatus Status { get; init; }
    public string? Message { get; init; }
    public int? SoNgayConLai { get; init; }

    /// <summary>
    /// Only ConHan grants access. Network errors and other failures deny it.
    /// </summary>
    public bool DuocPhep => Status == LicenseStatus.ConHan;

    public static LicenseResult ConHan(int? conLai) =>
        new() { Status = LicenseStatus.ConHan, SoNgayConLai = conLai };
    public static LicenseResult HetHan(string msg) =>
        new() { Status = LicenseStatus.HetHan, Message = msg };
    public static LicenseResult CanDangNhap(string msg) =>
        new() { Status = LicenseStatus.CanDangNhap, Message = msg };
    public static LicenseResult LoiMang(string msg) =>
        new() { Status = LicenseStatus.LoiMang, Message = msg };
    public static LicenseResult Loi(string msg) =>
        new() { Status = LicenseStatus.Loi, Message = msg };
}

public enum LicenseStatus
{
    ConHan,
    HetHan,
    CanDangNhap,
    LoiMang,
    Loi
}
