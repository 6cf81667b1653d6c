using DienThoaiGia;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using TaoQRChuyenTien.Helpers;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien.Tests;

public class DichVuTaiKhoanTests
{
    /// <summary>
    /// Waits for the not-signed-in label to show before tapping it, since that tap is what opens
    /// the login page; returns once that page is current.
    /// </summary>
    static async Task<PageDangNhap> MoDangNhapAsync(DienThoai dt)
    {
        var tt = await dt.MoTabAsync("Thông tin");
        await DienThoai.ChoAsync(() => tt.Ten<Label>("lblChuaDangNhap").IsVisible);
        DienThoai.Cham(tt.Ten<Label>("lblChuaDangNhap"));
        return await dt.ChoTrangAsync<PageDangNhap>();
    }

    /// <summary>
    /// The dialog count is taken before pressing, so the wait ends on either success (the window
    /// switches to AppShell) or failure (one new dialog), and callers can then read the newest
    /// dialog.
    /// </summary>
    static async Task DienVaDangNhapAsync(DienThoai dt, PageDangNhap dn, string ten, string mk)
    {
        dn.Ten<Entry>("txtTenDangNhap").Text = ten;
        dn.Ten<Entry>("txtMatKhau").Text = mk;
        var n = dt.HopThoais.Count;
        DienThoai.Bam(dn.Ten<Button>("btnDangNhap"));
        await DienThoai.ChoAsync(() => dt.Window.Page is AppShell || dt.HopThoais.Count > n);
    }

    static void DienVaDangKy(PageDangKy dk, string nhacLaiMatKhau)
    {
        dk.Ten<Entry>("txtTenDangNhap").Text = "binh";
        dk.Ten<Entry>("txtEmail").Text = "binh@example.com";
        dk.Ten<Entry>("txtMatKhau").Text = "abc";
        dk.Ten<Entry>("txtNhacLaiMatKhau").Text = nhacLaiMatKhau;
        DienThoai.Bam(dk.Ten<Button>("btnDangKy"));
    }

    [Fact]
    public Task DangNhap_ThieuTruongSaiMatKhauRoiThanhCong() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        // The seeded user can sign in by email with "mk1" and maps to username "an", as the checks
        // below show.
        mayChu.ThemNguoiDung();
        var dn = await MoDangNhapAsync(dt);

        // Empty fields are stopped in the app with a prompt; the wrong password below is refused
        // by the server, shown under the failure title, and leaves the app signed out.
        await DienVaDangNhapAsync(dt, dn, "", "");
        Assert.Equal("Vui lòng nhập tên đăng nhập hoặc email.", dt.HopThoais[^1].NoiDung);
        await DienVaDangNhapAsync(dt, dn, "an", "sai");
        Assert.Equal("Đăng nhập thất bại", dt.HopThoais[^1].TieuDe);
        Assert.False(ApiConfig.DaDangNhap);

        // Signing in with the email works because the server looks up the name first and then the
        // email; the stored token must map back to "an".
        await DienVaDangNhapAsync(dt, dn, "an@example.com", "mk1");
        Assert.IsType<AppShell>(dt.Window.Page);
        Assert.Equal("an", mayChu.Kho().Tokens[ApiConfig.Token]);
    });

    [Fact]
    public Task DangKy_MatKhauKhongKhopRoiTaoTaiKhoan() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        var dn = await MoDangNhapAsync(dt);
        DienThoai.Cham(DienThoai.Nhan(dn, "Đăng ký"));
        var dk = await dt.ChoTrangAsync<PageDangKy>();
        DienVaDangKy(dk, "abd");
        // The mismatch is caught before any request is made, so the server's user store stays
        // empty.
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Hai mật khẩu không khớp.", dt.HopThoais[0].NoiDung);
        Assert.Empty(mayChu.Kho().NguoiDungs);

        dk.Ten<Entry>("txtNhacLaiMatKhau").Text = "abc";
        DienThoai.Bam(dk.Ten<Button>("btnDangKy"));
        await dt.ChoTrangAsync<PageDangNhap>();
        Assert.Equal("Thành công", dt.HopThoais[^1].TieuDe);
        Assert.Equal("binh", dn.Ten<Entry>("txtTenDangNhap").Text);
        Assert.Equal("abc", mayChu.Kho().NguoiDungs["binh"].MatKhau);
    });

    [Fact]
    public Task QuenMatKhau_GuiMaDatMatKhauMoiDangNhapDuoc() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        mayChu.ThemNguoiDung();
        var dn = await MoDangNhapAsync(dt);
        DienThoai.Cham(DienThoai.Nhan(dn, "Quên mật khẩu"));
        var qmk = await dt.ChoTrangAsync<PageQuenMatKhau>();
        qmk.Ten<Entry>("txtEmail").Text = "an@example.com";
        DienThoai.Bam(qmk.Ten<Button>("btnGui"));
        var dat = await dt.ChoTrangAsync<PageDatMatKhauMoi>();
        dat.Ten<Entry>("txtMaXacNhan").Text = mayChu.Kho().MaXacNhan["an@example.com"];
        dat.Ten<Entry>("txtMatKhau").Text = "moi";
        dat.Ten<Entry>("txtNhacLaiMatKhau").Text = "moi";
        DienThoai.Bam(dat.Ten<Button>("btnDatLai"));
        await dt.ChoTrangAsync<PageDangNhap>();
        // After the reset only the login page is left on the stack, so the forgot-password and
        // reset pages were both popped.
        Assert.Single(dn.Navigation.NavigationStack);
        Assert.Equal("an@example.com", dn.Ten<Entry>("txtTenDangNhap").Text);

        await DienVaDangNhapAsync(dt, dn, "an@example.com", "moi");
        Assert.IsType<AppShell>(dt.Window.Page);
    });

    [Fact]
    public Task ThongTinTaiKhoan_HienThanhVienDangXuatVaTokenHetHan() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        mayChu.DangNhapSan();
        var tt = await dt.MoTabAsync("Thông tin");
        await DienThoai.ChoAsync(() => tt.Ten<Label>("lblTen").Text == "Nguyen Van An");
        Assert.Equal("an@example.com", tt.Ten<Label>("lblEmail").Text);
        Assert.False(tt.Ten<Label>("lblChuaDangNhap").IsVisible);

        // Token máy chủ không còn biết: làm mới thì đăng xuất.
        mayChu.Kho().Tokens.Clear();
        // With its token gone from the server, the refresh gets a 401, which sends the app back to
        // the login page, signed out.
        DienThoai.BamToolbar(tt, "Làm mới");
        await dt.ChoTrangAsync<PageDangNhap>();
        Assert.False(ApiConfig.DaDangNhap);

        // Đăng xuất sau khi xác nhận.
        mayChu.DangNhapSan();
        App.GoToMainApp();
        tt = await dt.MoTabAsync("Thông tin");
        await DienThoai.ChoAsync(() => tt.Ten<Label>("lblTen").Text == "Nguyen Van An");
        // Signing out goes through a confirmation titled "Đăng xuất" before the login page
        // returns.
        DienThoai.Bam(tt, "Đăng xuất");
        await dt.ChoTrangAsync<PageDangNhap>();
        Assert.Equal("Đăng xuất", dt.HopThoais[^1].TieuDe);
        Assert.False(ApiConfig.DaDangNhap);
    });

    [Fact]
    public Task SaoLuuPhucHoi_FileDuLieuTroVeBanDaSaoLuu() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        mayChu.DangNhapSan();
        await dt.ThemTaiKhoanAsync();
        var tt = await dt.MoTabAsync("Thông tin");
        await DienThoai.ChoAsync(() => tt.Ten<Label>("lblTen").Text == "Nguyen Van An");
        // The backup uploads the data file; its stored bytes are kept to compare against after the
        // restore.
        DienThoai.Bam(tt, "Sao lưu");
        await DienThoai.ChoAsync(() => dt.HopThoais.Any(h => h.NoiDung == "Sao lưu thành công."));
        var banSaoLuu = mayChu.Kho().SaoLuu["an"].DuLieu;

        // A second account added after the backup must vanish once the restore writes the saved
        // bytes back over the data file.
        await dt.ThemTaiKhoanAsync(so: "999");
        Assert.Equal(2, (await dt.Db().GetTaiKhoansAsync()).Count);
        DienThoai.Bam(tt, "Phục hồi");
        await DienThoai.ChoAsync(() => dt.HopThoais[^1].NoiDung!.StartsWith("Phục hồi thành công"));
        Assert.Equal("Phục hồi dữ liệu?", dt.HopThoais[^2].TieuDe);
        Assert.Equal(banSaoLuu, File.ReadAllBytes(Data.DatabaseService.DbPath));
        Assert.Single(await dt.Db().GetTaiKhoansAsync());
    });

    [Fact]
    public Task KiemTraCapNhat_MoiNhatRoiCoBanMoi() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        var tt = await dt.MoTabAsync("Thông tin");
        // With no newer version held, the server answers null and the app reports that it is up to
        // date.
        DienThoai.Cham(DienThoai.Nhan(tt, "Kiểm tra cập nhật"));
        await dt.ChoHopThoaiAsync(1);
        Assert.Equal("Ứng dụng đã ở phiên bản mới nhất.", dt.HopThoais[0].NoiDung);

        // The server turns "1.1" into 11 for its comparison, and this must exceed the app's own
        // version number for the update dialog and the store link to appear.
        mayChu.Kho().PhienBanMoi = "1.1";
        DienThoai.Cham(DienThoai.Nhan(tt, "Kiểm tra cập nhật"));
        await DienThoai.ChoAsync(() => dt.DaMoTrinhDuyet.Count == 1);
        Assert.Equal("Có bản cập nhật: 1.1", dt.HopThoais[1].TieuDe);
        Assert.Equal("https://apps.apple.com/", dt.DaMoTrinhDuyet[0]);
    });

    [Fact]
    public Task MuaGiaHan_GiaQrChuyenKhoanCopyChiaSe_VanChuaTraTien() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        mayChu.DangNhapSan();
        var tt = await dt.MoTabAsync("Thông tin");
        DienThoai.Cham(DienThoai.Nhan(tt, "Mua / Gia hạn"));
        var gh = await dt.ChoTrangAsync<PageGiaHan>();
        var btn3 = gh.Ten<Button>("btn3Thang");
        await DienThoai.ChoAsync(() => btn3.Text.Contains("79"));
        Assert.Contains("12 THÁNG", gh.Ten<Button>("btn12Thang").Text);

        DienThoai.Bam(btn3);
        // Both the QR image and its text come from the server, whose text ends with username,
        // package code, months and "thang", so choosing 3 months gives "an VIP 3 thang".
        await DienThoai.ChoAsync(() => gh.Ten<Image>("imgQRCode").Source is StreamImageSource && gh.Ten<Entry>("entryNoiDungQR").Text?.Length > 0);
        Assert.Contains("an VIP 3 thang", gh.Ten<Entry>("entryNoiDungQR").Text);

        DienThoai.Bam(gh, "Chia sẻ QR");
        await DienThoai.ChoAsync(() => dt.DaChiaSe.Count == 1);
        // 0x89 is the first byte of the PNG signature, so the shared file holds the server's PNG.
        Assert.Equal(0x89, File.ReadAllBytes(((ShareFileRequest)dt.DaChiaSe[0]).File!.FullPath)[0]);

        DienThoai.Bam(gh.Ten<Button>("btnTabChuyenKhoan"));
        var picker = gh.Ten<Picker>("pickerHinhThuc");
        // The transfer tab loads the server's two payment methods; picking the first shows its
        // account number and a transfer note built from the username.
        await DienThoai.ChoAsync(() => picker.ItemsSource?.Count == 2);
        picker.SelectedIndex = 0;
        Assert.Equal("0011004455667", gh.Ten<Label>("lblSoTaiKhoan").Text);
        Assert.Equal("an mua Goi VIP", gh.Ten<Entry>("entryNoiDungCK").Text);
        DienThoai.Bam(gh.Ten<Button>("btnCopySTK"));
        await DienThoai.ChoAsync(() => dt.HopThoais.Any(h => h.TieuDe == "Đã copy"));
        Assert.Equal("0011004455667", await Clipboard.Default.GetTextAsync());

        // Done returns to the Info page with a thank-you dialog; a refresh still shows no licence,
        // since the server never records a payment.
        DienThoai.Bam(gh.Ten<Button>("btnXong"));
        await dt.ChoTrangAsync<ThongTinPage>();
        Assert.Equal("Cảm ơn", dt.HopThoais[^1].TieuDe);
        DienThoai.BamToolbar(tt, "Làm mới");
        await DienThoai.ChoAsync(() => tt.Ten<Label>("lblBanQuyen").Text == "Chưa mua bản quyền.");
    });

    /// <summary>
    /// Shares the only sample QR and expects a refusal: a dialog asking to sign in or renew, the
    /// login page, and nothing shared. The login page is returned so callers can go on from it.
    /// </summary>
    static async Task<PageDangNhap> ChiaSeQrMauAsync(DienThoai dt)
    {
        var trang = await dt.MoTabAsync("Chia sẻ QR");
        var vm = (ViewModels.ChiaSeQRViewModel)trang.BindingContext;
        await DienThoai.ChoAsync(() => vm.DanhSachQr.Count == 1);
        DienThoai.Bam(DienThoai.Dong(trang.Tim<CollectionView>(_ => true), vm.DanhSachQr[0]), "Chia sẻ");
        var dn = await dt.ChoTrangAsync<PageDangNhap>();
        Assert.Equal("Cần đăng nhập / gia hạn", dt.HopThoais[^1].TieuDe);
        Assert.Empty(dt.DaChiaSe);
        return dn;
    }

    [Fact]
    public Task HetDungThu_BanQuyenTuChoi_KhongChiaSeMoDangNhap() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        await dt.ThemQrAsync(await dt.ThemTaiKhoanAsync(), "Mau", laMau: true);
        // Hết 10 ngày dùng thử.
        Preferences.Set("trial_ngay_cai", DateTime.UtcNow.AddDays(-11).ToString("o"));
        // With the install date 11 days back, the app is signed out, so sharing is refused without
        // asking the licence server and its count stays 0.
        var dn = await ChiaSeQrMauAsync(dt);
        Assert.Equal(0, mayChu.Kho().SoLanHoiBanQuyen);

        DienThoai.Cham(DienThoai.Nhan(dn, "Đăng ký"));
        var dk = await dt.ChoTrangAsync<PageDangKy>();
        DienVaDangKy(dk, "abc");
        await dt.ChoTrangAsync<PageDangNhap>();
        // Lời từ chối không được nhớ: mỗi lần chia sẻ đều hỏi lại máy chủ bản quyền.
        for (int lan = 1; lan <= 2; lan++)
        {
            // Each round signs in again because the refusal leaves the app on the login page;
            // every share raises the server's licence-request count by one.
            await DienVaDangNhapAsync(dt, dn, "binh", "abc");
            dn = await ChiaSeQrMauAsync(dt);
            Assert.Equal(lan, mayChu.Kho().SoLanHoiBanQuyen);
            Assert.Equal("Tài khoản chưa mua bản quyền hoặc đã hết hạn.", dt.HopThoais[^1].NoiDung);
        }
    });

    [Fact]
    public Task LienKetVaLienHe_TrinhDuyetMailGoiCaiDat() => MoApp.ChayVoiMayChu(async (dt, mayChu) =>
    {
        var tt = await dt.MoTabAsync("Thông tin");
        // The six captions, the app-website label and "Xem" account for the eight browser opens
        // awaited below. The mail address opens the composer, the phone number places a call, and
        // the last "Mở" label opens the settings.
        foreach (var chu in new[] { "Windows", "macOS", "iOS", "Android", "Zalo", "nornetro.example" })
            DienThoai.Bam(tt, chu);
        DienThoai.Cham(tt.Ten<Label>("lblWebsiteUngDung"));
        DienThoai.Cham(DienThoai.Nhan(tt, "Xem"));
        DienThoai.Bam(tt, "quanly@");
        DienThoai.Bam(tt, "+84");
        DienThoai.Cham(DienThoai.Tim<Label>(tt).Where(l => l.Text == "Mở").Last());
        await DienThoai.ChoAsync(() => dt.DaMoTrinhDuyet.Count == 8 && dt.DaSoanMail.Count == 1);
        Assert.Contains("https://zalo.me/0900000000", dt.DaMoTrinhDuyet);
        Assert.Contains("https://nornetro.example/tao-qr-chuyen-tien/huong-dan", dt.DaMoTrinhDuyet);
        Assert.Contains("https://play.google.com/store/apps/details?id=com.nornetro.taoqrchuyentien", dt.DaMoTrinhDuyet);
        Assert.Equal("quanly@nornetro.example", dt.DaSoanMail[0].To.Single());
        Assert.Equal("+84900000000", dt.DaGoi.Single());
        Assert.Equal(1, dt.SoLanMoCaiDat);

        // On the login page, the contact link and the sign-up page's web button add the two
        // browser opens that bring the total to ten.
        var dn = await MoDangNhapAsync(dt);
        DienThoai.Cham(DienThoai.Nhan(dn, "Liên hệ"));
        DienThoai.Cham(DienThoai.Nhan(dn, "Đăng ký"));
        var dk = await dt.ChoTrangAsync<PageDangKy>();
        DienThoai.Bam(dk, "Đăng ký trên web");
        await DienThoai.ChoAsync(() => dt.DaMoTrinhDuyet.Count == 10);
        Assert.Contains("https://nornetro.example/lien-he.html", dt.DaMoTrinhDuyet);
        Assert.Contains("https://nornetro.example/dang-ky", dt.DaMoTrinhDuyet);
    });
}
