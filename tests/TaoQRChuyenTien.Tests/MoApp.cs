/*
 * Gives every test a fresh app run. Chay starts the fake phone on a new GUID-named folder under
 * the temp directory, and ChayVoiMayChu first starts a fake server on a free local port and passes
 * its address along. The extension methods add banks, accounts and saved QRs through the app's
 * DatabaseService, find controls on a page, and add users and login tokens to the fake server.
 * Tests run one at a time because DangNhapSan and other tests write static values such as
 * ApiConfig.Token, which would be shared by every app running at once.
 */
using DienThoaiGia;
using Microsoft.AspNetCore.Builder;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaoQRChuyenTien.Tests;

/// <summary>Mở app qua điện thoại giả trên một thư mục dữ liệu mới.</summary>
static class MoApp
{
    public static Task Chay(Func<DienThoai, Task> kichBan, string? server = null) =>
        DienThoai.ChayAsync(Path.Combine(Path.GetTempPath(), "tqr-test", Guid.NewGuid().ToString("N")), server, kichBan);

    /// <summary>Chạy kịch bản với máy chủ giả đang chạy trên một cổng trống.</summary>
    public static async Task ChayVoiMayChu(Func<DienThoai, WebApplication, Task> kichBan)
    {
        // Port 0 lets the operating system pick an unused port, and the listener is stopped right
        // away so the fake server can bind that same number.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var cong = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // await using disposes the fake server once the scenario that runs after StartAsync has
        // completed.
        await using var mayChu = MayChuGia.MayChu.Tao(cong);
        await mayChu.StartAsync();
        await Chay(dt => kichBan(dt, mayChu), $"http://127.0.0.1:{cong}");
    }

    public static DatabaseService Db(this DienThoai dt) => dt.Services.GetRequiredService<DatabaseService>();

    public static async Task<List<NganHang>> ThemNganHangAsync(this DienThoai dt)
    {
        await dt.Db().UpsertNganHangsAsync(new List<NganHang>
        {
            new() { Bin = "970415", Code = "ICB", TenVietTat = "VietinBank", TenDayDu = "Ngân hàng TMCP Công thương Việt Nam" },
            new() { Bin = "970436", Code = "VCB", TenVietTat = "Vietcombank", TenDayDu = "Ngân hàng TMCP Ngoại Thương Việt Nam" },
            new() { Bin = "970418", Code = "BIDV", TenVietTat = "BIDV", TenDayDu = "Ngân hàng TMCP Đầu tư và Phát triển Việt Nam" },
        });
        // The banks are read back after the upsert so callers get rows whose database Id values
        // are filled in.
        return await dt.Db().GetNganHangsAsync();
    }

    public static async Task<TaiKhoanNganHang> ThemTaiKhoanAsync(this DienThoai dt, bool macDinh = true, string so = "0123456789")
    {
        // Picks the row with BIN 970415, the VietinBank entry in the list above; First throws if
        // that row is missing.
        var nh = (await dt.ThemNganHangAsync()).First(x => x.Bin == "970415");
        var tk = new TaiKhoanNganHang { IdNganHang = nh.Id, SoTaiKhoan = so, ChuTaiKhoan = "NGUYEN VAN A", LaMacDinh = macDinh };
        await dt.Db().SaveTaiKhoanAsync(tk);
        return tk;
    }

    /// <summary>
    /// First throws InvalidOperationException when no element of type T matches, so a missing
    /// control fails the test at once.
    /// </summary>
    public static T Tim<T>(this Page trang, Func<T, bool> dk) where T : Element => DienThoai.Tim<T>(trang).First(dk);

    /// <summary>
    /// Entries with no placeholder are skipped, because ?. yields null and null == true is false.
    /// </summary>
    public static Entry O(this Page trang, string placeholder) => trang.Tim<Entry>(e => e.Placeholder?.Contains(placeholder) == true);

    /// <summary>Lưu một QR của tài khoản (mặc định không logo để khỏi gọi mạng).</summary>
    public static async Task<QrDaTao> ThemQrAsync(this DienThoai dt, TaiKhoanNganHang tk, string noiDung, bool laMau = false, int stt = 0)
    {
        // The amount is fixed at 50000 for every QR added here.
        var qr = new QrDaTao { IdNganHang = tk.IdNganHang, SoTaiKhoan = tk.SoTaiKhoan, ChuTaiKhoan = tk.ChuTaiKhoan,
            SoTien = 50000, NoiDungChuyenTien = noiDung, LaMau = laMau, SoThuTuMau = stt, HienLogo = false };
        await dt.Db().SaveQrAsync(qr);
        return qr;
    }

    public static MayChuGia.KhoDuLieu Kho(this WebApplication mayChu) => mayChu.Services.GetRequiredService<MayChuGia.KhoDuLieu>();

    /// <summary>Một người dùng có sẵn trên máy chủ giả.</summary>
    public static MayChuGia.NguoiDung ThemNguoiDung(this WebApplication mayChu) =>
        mayChu.Kho().NguoiDungs["an"] = new MayChuGia.NguoiDung
            { TenDangNhap = "an", Email = "an@example.com", MatKhau = "mk1", TenThat = "Nguyen Van An", SoDienThoai = "0901234567" };

    /// <summary>Phiên đăng nhập sẵn (token máy chủ biết) cho các công việc cần đăng nhập.</summary>
    public static void DangNhapSan(this WebApplication mayChu)
    {
        mayChu.ThemNguoiDung();
        // The server store maps token tk-an to user an, and the client's static ApiConfig is set
        // to the same token, so calls that need a login are accepted.
        mayChu.Kho().Tokens["tk-an"] = "an";
        Helpers.ApiConfig.Token = "tk-an";
        Helpers.ApiConfig.TenDangNhap = "an";
    }

    /// <summary>
    /// Looks up an element by its x:Name through FindByName.
    /// </summary>
    public static T Ten<T>(this Page trang, string ten) where T : Element => trang.FindByName<T>(ten);
}
