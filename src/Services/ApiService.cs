/*
 * Fetches the bank directory as JSON and maps each entry into a NganHang row.
 * LayDanhSachNganHangAsync reads BanksUrl from Preferences on every call, so a changed address
 * applies to the next fetch. It deserializes into the private VietQrBankResponse and VietQrBank
 * shapes, converts each item, and uses LaVi to flag wallets. A null body or a missing data list
 * gives an empty list, while HTTP and network errors propagate to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TaoQRChuyenTien.Models;

namespace TaoQRChuyenTien.Services;

/// <summary>
/// Lấy danh sách ngân hàng từ VietQR.io.
/// Endpoint: https://api.vietqr.io/v2/banks
/// </summary>
public class ApiService
{
    private const string KeyBanksUrl = "api_vietqr_banks_url";

    /// <summary>Địa chỉ danh bạ ngân hàng, lưu trong Preferences; mặc định là VietQR.io.</summary>
    public static string BanksUrl
    {
        get => Preferences.Get(KeyBanksUrl, "https://api.vietqr.io/v2/banks");
        set => Preferences.Set(KeyBanksUrl, value);
    }

    private readonly HttpClient _http;

    /// <summary>
    /// The default client times out after 30 seconds; a client passed in keeps its own settings.
    /// </summary>
    public ApiService(HttpClient? http = null)
    {
        // Cho phép truyền HttpClient từ ngoài; mặc định tạo mới.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Tải danh sách ngân hàng.
    /// </summary>
    public async Task<List<NganHang>> LayDanhSachNganHangAsync(CancellationToken ct = default)
    {
        // A non-success status throws HttpRequestException, and cancelling ct throws as well.
        var response = await _http.GetFromJsonAsync<VietQrBankResponse>(BanksUrl, ct);
        if (response?.Data is null)
            return new List<NganHang>();

        // Missing strings become "". TenVietTat falls back to Code, so ShortName null with Code
        // "ABC" gives "ABC". Id, LogoLocalPath and CapNhatLuc are not set here and keep their
        // defaults.
        return response.Data.Select(b => new NganHang
        {
            Bin = b.Bin ?? "",
            Code = b.Code ?? "",
            TenVietTat = b.ShortName ?? b.Code ?? "",
            TenDayDu = b.Name ?? "",
            LogoUrl = b.Logo,
            SwiftCode = b.SwiftCode,
            VietQRStatus = b.TransferSupport,
            // Đoán ví điện tử theo từ khóa trong Code/ShortName/Name.
            LaViDienTu = LaVi(b.Code, b.ShortName, b.Name),
        }).ToList();
    }

    private static bool LaVi(string? code, string? shortName, string? name)
    {
        // The fields are joined with spaces and lowercased, so matching ignores case. " vi " needs
        // a space on both sides: Code "VI" becomes "vi ..." with no leading space and does not
        // match.
        var s = $"{code} {shortName} {name}".ToLowerInvariant();
        return s.Contains("momo") || s.Contains("zalopay") ||
               s.Contains("viettelpay") || s.Contains("vnpay") ||
               s.Contains(" vi ") || s.Contains("e-wallet") ||
               s.Contains("shopeepay");
    }

    // ===== Response models =====

    private class VietQrBankResponse
    {
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("desc")] public string? Desc { get; set; }
        [JsonPropertyName("data")] public List<VietQrBank>? Data { get; set; }
    }

    private class VietQrBank
    {
        [JsonPropertyName("id")]   public int Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("bin")]  public string? Bin { get; set; }
        [JsonPropertyName("shortName")]
        public string? ShortName { get; set; }
        [JsonPropertyName("logo")] public string? Logo { get; set; }
        /// <summary>
        /// A missing transferSupport deserializes to 0 and is stored as VietQRStatus.
        /// </summary>
        [JsonPropertyName("transferSupport")]
        public int TransferSupport { get; set; }
        [JsonPropertyName("lookupSupport")]
        public int LookupSupport { get; set; }
        [JsonPropertyName("swift_code")]
        public string? SwiftCode { get; set; }
    }
}
