namespace TaoQRChuyenTien.Services;

public static class TrialService
{
    private const int    SoNgayDungThu    = 10;
    private const string KeyNgayCai       = "trial_ngay_cai";
    private const string KeyLanMoCuoi     = "trial_lan_mo_cuoi";
    private const string KeyDaKhoa        = "trial_da_khoa";  // phát hiện rollback clock

    /// <summary>Gọi 1 lần khi app khởi động.</summary>
    public static void KhoiTao()
    {
        // The install date is written only once. Later calls never reset the trial.
        if (DocNgay(KeyNgayCai) == null)
        {
            LuuNgay(KeyNgayCai, DateTime.UtcNow);
            LuuNgay(KeyLanMoCuoi, DateTime.UtcNow);
        }
    }

    /// <summary>Kiểm tra app còn trong thời gian dùng thử 10 ngày hay không.</summary>
    public static bool ConHanDungThu()
    {
        // Đã bị khóa do phát hiện rollback
        if (Preferences.Get(KeyDaKhoa, false))
            return false;

        var ngayCai = DocNgay(KeyNgayCai);
        if (ngayCai == null)
        {
            // A missing install date starts the trial now, so clearing preferences restarts it.
            KhoiTao();
            return true;
        }

        var hienTai = DateTime.UtcNow;
        var lanMoCuoi = DocNgay(KeyLanMoCuoi);

        // Phát hiện người dùng lùi ngày hệ thống (backdate)
        // Cho phép sai số tối đa 12 tiếng (múi giờ, DST)
        if (lanMoCuoi.HasValue && hienTai < lanMoCuoi.Value.AddHours(-12))
        {
            Preferences.Set(KeyDaKhoa, true);
            return false;
        }

        // The last-open time is only moved forward after the rollback check passes.
        LuuNgay(KeyLanMoCuoi, hienTai);

        var soNgayDaDung = (hienTai - ngayCai.Value).TotalDays;
        return soNgayDaDung < SoNgayDungThu;
    }

    /// <summary>Số ngày còn lại của bản dùng thử.</summary>
    public static int SoNgayConLai()
    {
        var ngayCai = DocNgay(KeyNgayCai);
        if (ngayCai == null) return SoNgayDungThu;
        // Days are truncated, so 9.9 days used still reports 1 day left. After 10 days the result
        // is clamped to 0.
        var daDung = (int)(DateTime.UtcNow - ngayCai.Value).TotalDays;
        return Math.Max(0, SoNgayDungThu - daDung);
    }

    // ── Helpers lưu/đọc ngày vào Preferences ───────────────────────────────
    private static void LuuNgay(string key, DateTime value)
        => Preferences.Set(key, value.ToString("o"));

    private static DateTime? DocNgay(string key)
    {
        var str = Preferences.Get(key, null);
        // RoundtripKind keeps the UTC kind written by the "o" format. A missing or unparsable
        // value yields null.
        return DateTime.TryParse(str, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
    }
}
