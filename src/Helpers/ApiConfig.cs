/*
 * Persists the service address, login token and user name in the platform Preferences store so
 * they survive restarts; login state is derived only from whether the token is non-empty.
 */
namespace TaoQRChuyenTien.Helpers;

public static class ApiConfig
{
    // ── Cấu hình API ─────────────────────────────────────────────────────────
    /// <summary>Địa chỉ dịch vụ tài khoản, lưu trong Preferences như Token.</summary>
    public static string BaseUrl
    {
        get => Preferences.Get("BaseUrl", "https://api.nornetro.com/api/");
        set => Preferences.Set("BaseUrl", value);
    }
    public const string MaPhanMem     = "com.nornetro.taoqrchuyentien";
    public const string PhienBan      = "1.0";
    public const string NgonNgu       = "vi";

    // ── Token lưu trong Preferences ─────────────────────────────────────────
    public static string Token
    {
        get => Preferences.Get("Token", "");
        set => Preferences.Set("Token", value);
    }

    public static string TenDangNhap
    {
        get => Preferences.Get("TenDangNhap", "");
        set => Preferences.Set("TenDangNhap", value);
    }

    public static bool DaDangNhap => !string.IsNullOrEmpty(Token);

    public static void DangXuat()
    {
        // Removing the keys rather than blanking them makes the getters fall back to empty
        // strings, so DaDangNhap turns false, while BaseUrl is kept.
        Preferences.Remove("Token");
        Preferences.Remove("TenDangNhap");
    }
}
