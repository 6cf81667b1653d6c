// Server stand-in: a plain stand-in of the app's account service (/api/...). Sign-in and billing
// are not rebuilt: users, tokens, codes and backups live in memory; the licence server always
// refuses and nothing ever marks an account paid.
using System.Collections.Concurrent;
using QRCoder;

namespace MayChuGia;

public class NguoiDung
{
    public string TenDangNhap { get; set; } = "";
    public string Email { get; set; } = "";
    public string MatKhau { get; set; } = "";
    public string SoDienThoai { get; set; } = "";
    public string TenThat { get; set; } = "";
}

public record BanSaoLuu(byte[] DuLieu, DateTime BackupLuc, string? PhienBan);

/// <summary>The stand-in's memory.</summary>
public class KhoDuLieu
{
    public ConcurrentDictionary<string, NguoiDung> NguoiDungs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Tokens { get; } = new();
    public ConcurrentDictionary<string, string> MaXacNhan { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, BanSaoLuu> SaoLuu { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The newest app version the stand-in holds, e.g. "1.1"; null holds none newer.</summary>
    public string? PhienBanMoi { get; set; }
    public int SoLanHoiBanQuyen;

    public NguoiDung? TheoToken(HttpContext ctx) =>
        Tokens.TryGetValue(ctx.Request.Headers["token"].ToString(), out var ten) ? NguoiDungs.GetValueOrDefault(ten) : null;

    public NguoiDung? TheoEmail(string email) => NguoiDungs.Values.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
}

public static class DichVuTaiKhoan
{
    record DangKy(string TenDangNhap, string Email, string MatKhau, string? SoDienThoai, string? TenThat);
    record DangNhap(string TenDangNhap, string MatKhau);
    record YeuCauMa(string Email);
    record DatMatKhau(string Email, string MaXacNhan, string MatKhauMoi);
    record YeuCauQR(int SoTien, int SoThang, string? TenGoiVIP, string? MaGoiVIP);

    static readonly object[] HinhThucThanhToan =
    {
        new { Id = 1, TenHinhThuc = "Vietcombank", SoThuTu = 1, SoTaiKhoan = "0011004455667", ChuTaiKhoan = "CONG TY NORNETRO" },
        new { Id = 2, TenHinhThuc = "Ví MoMo", SoThuTu = 2, SoTaiKhoan = "0900000000", ChuTaiKhoan = "NORNETRO" },
    };

    static IResult Loi(string message, int code = -1, int status = 400) =>
        Results.Json(new { message, code }, statusCode: status);

    public static void Map(WebApplication app, KhoDuLieu kho)
    {
        var api = app.MapGroup("/api");

        api.MapPost("/DangKyMobile", (DangKy r) =>
        {
            if (string.IsNullOrWhiteSpace(r.TenDangNhap) || string.IsNullOrWhiteSpace(r.MatKhau))
                return Loi("Thiếu tên đăng nhập hoặc mật khẩu.");
            if (kho.TheoEmail(r.Email) != null) return Loi("Email đã được dùng.");
            var nd = new NguoiDung { TenDangNhap = r.TenDangNhap, Email = r.Email, MatKhau = r.MatKhau, SoDienThoai = r.SoDienThoai ?? "", TenThat = r.TenThat ?? "" };
            return kho.NguoiDungs.TryAdd(nd.TenDangNhap, nd) ? Results.Json(new { message = "Đăng ký thành công." }) : Loi("Tên đăng nhập đã tồn tại.");
        });

        api.MapPost("/DangNhapMobile", (DangNhap r) =>
        {
            var nd = kho.NguoiDungs.GetValueOrDefault(r.TenDangNhap) ?? kho.TheoEmail(r.TenDangNhap);
            if (nd == null || nd.MatKhau != r.MatKhau) return Loi("Tên đăng nhập hoặc mật khẩu không đúng.", -1, 401);
            var token = Guid.NewGuid().ToString("N");
            kho.Tokens[token] = nd.TenDangNhap;
            return Results.Json(new { token });
        });

        api.MapPost("/YeuCauMaXacNhanDoiMatKhau", (YeuCauMa r) =>
        {
            if (kho.TheoEmail(r.Email) == null) return Loi("Email chưa được đăng ký.");
            var ma = Random.Shared.Next(100000, 1000000).ToString();
            kho.MaXacNhan[r.Email] = ma;
            Console.WriteLine($"[May chu gia] Ma xac nhan cho {r.Email}: {ma}");
            return Results.Json(new { message = "Đã gửi mã xác nhận." });
        });

        api.MapPost("/DatMatKhauMoiMobile", (DatMatKhau r) =>
        {
            if (!kho.MaXacNhan.TryGetValue(r.Email, out var ma) || ma != r.MaXacNhan) return Loi("Mã xác nhận không đúng.");
            kho.TheoEmail(r.Email)!.MatKhau = r.MatKhauMoi;
            kho.MaXacNhan.TryRemove(r.Email, out _);
            return Results.Json(new { message = "Đã đổi mật khẩu." });
        });

        api.MapGet("/ThongTinThanhVienMobile", (HttpContext ctx) =>
        {
            var nd = kho.TheoToken(ctx);
            if (nd == null) return Loi("Phiên đăng nhập đã hết hạn.", -1, 401);
            return Results.Json(new
            {
                nd.TenThat, nd.TenDangNhap, nd.Email, nd.SoDienThoai,
                ThongTinBanQuyen = "Chưa mua bản quyền.", CapDo = "Gói VIP", MaCapDo = "VIP",
                Gia1Thang = 29000, Gia3Thang = 79000, Gia6Thang = 149000, Gia12Thang = 279000
            });
        });

        // Máy chủ bản quyền giả: luôn từ chối.
        api.MapPost("/TruyCapPhanMemMobile", () =>
        {
            Interlocked.Increment(ref kho.SoLanHoiBanQuyen);
            return Loi("Tài khoản chưa mua bản quyền hoặc đã hết hạn.", -1, 403);
        });

        api.MapPost("/DichVu/TaoQRCodeChuyenKhoanMobile", (HttpContext ctx, YeuCauQR r) =>
        {
            var nd = kho.TheoToken(ctx);
            if (nd == null) return Loi("Phiên đăng nhập đã hết hạn.", -1, 401);
            var thongTin = $"Chuyển {r.SoTien:N0} đ tới Vietcombank 0011004455667 - CONG TY NORNETRO, nội dung: {nd.TenDangNhap} {r.MaGoiVIP} {r.SoThang} thang";
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(thongTin, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            return Results.Json(new { QRCodeBase64 = Convert.ToBase64String(png), ThongTinChuyenKhoan = thongTin });
        });

        api.MapGet("/DichVu/LayDanhSachHinhThucThanhToan", () => Results.Json(HinhThucThanhToan));

        api.MapPost("/UploadFileBackup", async (HttpContext ctx, string? PhienBan) =>
        {
            var nd = kho.TheoToken(ctx);
            if (nd == null) return Loi("Phiên đăng nhập đã hết hạn.", -1, 401);
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            if (ms.Length == 0) return Loi("File rỗng.");
            kho.SaoLuu[nd.TenDangNhap] = new BanSaoLuu(ms.ToArray(), DateTime.Now, PhienBan);
            return Results.Json(new { message = "Đã sao lưu." });
        });

        api.MapGet("/LayThongTinFileBackupCuoi", (HttpContext ctx) =>
        {
            var nd = kho.TheoToken(ctx);
            if (nd == null) return Loi("Phiên đăng nhập đã hết hạn.", -1, 401);
            if (!kho.SaoLuu.TryGetValue(nd.TenDangNhap, out var b)) return Results.Content("null", "application/json");
            var link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/TaiFileBackup?token={ctx.Request.Headers["token"]}";
            return Results.Json(new { b.BackupLuc, Link = link, PhienBanBackup = b.PhienBan });
        });

        api.MapGet("/TaiFileBackup", (string token) =>
            kho.Tokens.TryGetValue(token, out var ten) && kho.SaoLuu.TryGetValue(ten, out var b)
                ? Results.File(b.DuLieu, "application/x-sqlite3")
                : Results.NotFound());

        // Bản mới khi máy chủ giả giữ phiên bản lớn hơn ProductVersion (vd "1.1" → 11 > 10).
        api.MapGet("/CheckUpdate", (string? ProductVersion) =>
            kho.PhienBanMoi is { } moi && int.Parse(moi.Replace(".", "")) > int.Parse(ProductVersion ?? "0")
                ? Results.Json(new { NewVersion = moi, UpdateContent = "Sửa lỗi và cải thiện tốc độ." })
                : Results.Content("null", "application/json"));
    }
}
