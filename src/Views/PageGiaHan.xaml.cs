/*
 * Runs a page for buying or renewing a membership. When the page appears, it fetches the signed-in
 * member's profile and the price for each duration, labels four duration buttons with those
 * prices, and disables any button whose price is missing. Choosing a duration stores the month
 * count and price in two fields. The QR request, the copy-amount button and the payment panels all
 * read those fields. The QR tab posts the values to the server and shows the returned image and
 * transfer text. The transfer tab builds a note locally, and a picker fills in account details
 * from a payment-method list.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TaoQRChuyenTien.Helpers;

namespace TaoQRChuyenTien.Views;

public partial class PageGiaHan : ContentPage
{
    /// <summary>
    /// Member profile returned by the profile endpoint; a null price means that duration cannot be
    /// bought, so its button stays disabled.
    /// </summary>
    private class ThanhVienMobile
    {
        public string TenDangNhap { get; set; }
        public string ThongTinBanQuyen { get; set; }
        public string CapDo { get; set; }
        public string MaCapDo { get; set; }
        public int? Gia1Thang { get; set; }
        public int? Gia3Thang { get; set; }
        public int? Gia6Thang { get; set; }
        public int? Gia12Thang { get; set; }
    }

    /// <summary>
    /// One payment method; SoThuTu sets the display order, and the picker's selected index maps
    /// back into the sorted list of these.
    /// </summary>
    private class HinhThucThanhToan
    {
        public int Id { get; set; }
        public string TenHinhThuc { get; set; }
        public int SoThuTu { get; set; }
        public string SoTaiKhoan { get; set; }
        public string ChuTaiKhoan { get; set; }
    }

    // Yêu cầu Json cho QR chuyển khoản
    private class QRCodeChuyenKhoan
    {
        public int SoTien { get; set; }
        public int SoThang { get; set; }
        public string TenGoiVIP { get; set; } = "";
        public string MaGoiVIP { get; set; } = "";
    }

    /// <summary>
    /// Response of the QR endpoint: QRCodeBase64 holds the image bytes as Base64, and
    /// ThongTinChuyenKhoan holds the text shown beside the image.
    /// </summary>
    private class KetQuaQRCode
    {
        public string QRCodeBase64 { get; set; }
        public string ThongTinChuyenKhoan { get; set; }
    }

    /// <summary>
    /// Error body read by ParseError; the lowercase property still binds because JsonOpts ignores
    /// case.
    /// </summary>
    private class ApiError { public string message { get; set; } }

    /// <summary>
    /// Shared by every Deserialize call here, so server property names match whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts =
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    private ThanhVienMobile _thanhVien;
    private List<HinhThucThanhToan> _dsHinhThuc;
    /// <summary>
    /// Zero means no duration is chosen yet, and the tab handlers and CapNhatQRAsync skip their
    /// work while it is zero.
    /// </summary>
    private int _soThangDaChon = 0;
    /// <summary>
    /// Price of the chosen duration, copied from the matching GiaXThang value when the button is
    /// tapped.
    /// </summary>
    private int _giaDaChon = 0;

    public PageGiaHan()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs on every appearance, so coming back to the page fetches the profile
        // again and relabels the buttons.
        await LoadThongTinThanhVienAsync();
    }

    /// <summary>
    /// Each call creates a new client that the caller disposes with using; the token header is
    /// added only when a token is set.
    /// </summary>
    private HttpClient NewClient()
    {
        var c = new HttpClient();
        if (!string.IsNullOrEmpty(ApiConfig.Token))
            c.DefaultRequestHeaders.Add("token", ApiConfig.Token);
        return c;
    }

    // ── GET ThongTinThanhVienMobile: trả thẳng object (KHÔNG bọc status/data) ──
    private async Task LoadThongTinThanhVienAsync()
    {
        // Without a login the page closes at once, so no later handler runs against an unloaded
        // profile.
        if (!ApiConfig.DaDangNhap)
        {
            await DisplayAlertAsync("Cần đăng nhập", "Vui lòng đăng nhập trước khi mua/gia hạn.", "OK");
            await Navigation.PopAsync();
            return;
        }

        try
        {
            SetBusy(true);
            var url = ApiConfig.BaseUrl + "ThongTinThanhVienMobile?NgonNgu=vi&MaPhanMem=com.nornetro.taoqrchuyentien";

            using var client = NewClient();
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            // Any non-success status shows the server's message and closes the page instead of
            // showing empty prices.
            if (!response.IsSuccessStatusCode)
            {
                await DisplayAlertAsync("Lỗi", ParseError(body), "OK");
                await Navigation.PopAsync();
                return;
            }

            // The endpoint returns the profile object unwrapped, so the body maps straight onto
            // ThanhVienMobile; a JSON null body gives null, which is handled below.
            _thanhVien = JsonSerializer.Deserialize<ThanhVienMobile>(body, JsonOpts);
            if (_thanhVien == null)
            {
                await DisplayAlertAsync("Lỗi", "Không đọc được thông tin tài khoản.", "OK");
                await Navigation.PopAsync();
                return;
            }

            lblTenDangNhap.Text = $"Tài khoản: {_thanhVien.TenDangNhap}";
            lblThongTinBanQuyen.Text = _thanhVien.ThongTinBanQuyen ?? "";
            CapNhatGiaButton();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Không tải được thông tin tài khoản:\n" + ex.Message, "OK");
            await Navigation.PopAsync();
        }
        finally
        {
            // Runs on success, on failure and on early return, so the spinner is switched off on
            // every path.
            SetBusy(false);
        }
    }

    private void CapNhatGiaButton()
    {
        if (_thanhVien == null) return;
        SetGiaButton(btn1Thang, "1 THÁNG", _thanhVien.Gia1Thang);
        SetGiaButton(btn3Thang, "3 THÁNG", _thanhVien.Gia3Thang);
        SetGiaButton(btn6Thang, "6 THÁNG", _thanhVien.Gia6Thang);
        SetGiaButton(btn12Thang, "12 THÁNG", _thanhVien.Gia12Thang);
    }

    /// <summary>
    /// Example: price 150000 with label 1 THÁNG gives the label, then a second line of 150,000 đ,
    /// with grouping taken from the current culture's N0 format; a null price only disables the
    /// button and keeps its old text.
    /// </summary>
    private static void SetGiaButton(Button btn, string label, int? gia)
    {
        if (gia != null)
        {
            btn.Text = $"{label}\n{gia:N0} đ";
            btn.IsEnabled = true;
        }
        else
        {
            btn.IsEnabled = false;
        }
    }

    private static Color LayMauPrimary()
    {
        // Reads the app-wide Primary resource, and falls back to black when there is no
        // application, no such key, or the value is not a Color.
        var resources = Application.Current?.Resources;
        if (resources != null && resources.TryGetValue("Primary", out var mau) && mau is Color color)
            return color;
        return Colors.Black;
    }

    // ==================== EVENT HANDLERS ====================
    private void OnChonThangClicked(object sender, EventArgs e)
    {
        // Ignores taps that arrive before the profile has loaded.
        if (_thanhVien == null) return;

        // Reset màu button
        btn1Thang.BackgroundColor = Colors.Gray;
        btn3Thang.BackgroundColor = Colors.Gray;
        btn6Thang.BackgroundColor = Colors.Gray;
        btn12Thang.BackgroundColor = Colors.Gray;

        // Set màu button được chọn + lấy số tháng & giá
        if (sender == btn1Thang && _thanhVien.Gia1Thang is int g1) { _soThangDaChon = 1; _giaDaChon = g1; }
        else if (sender == btn3Thang && _thanhVien.Gia3Thang is int g3) { _soThangDaChon = 3; _giaDaChon = g3; }
        else if (sender == btn6Thang && _thanhVien.Gia6Thang is int g6) { _soThangDaChon = 6; _giaDaChon = g6; }
        else if (sender == btn12Thang && _thanhVien.Gia12Thang is int g12) { _soThangDaChon = 12; _giaDaChon = g12; }
        else return;

        ((Button)sender).BackgroundColor = Colors.Green;

        // Reached only when the tapped button has a price; otherwise the method returned after all
        // four buttons turned gray, and the earlier month count and price stay as they were.
        borderThongTinGoi.IsVisible = true;
        lblGoiDaChon.Text = $"Gia hạn {_soThangDaChon} tháng";
        lblGiaGoi.Text = $"Giá: {_giaDaChon:N0} đ";

        borderHinhThucThanhToan.IsVisible = true;
        borderLuuY.IsVisible = true;
        btnXong.IsVisible = true;
        // The amount box shows the grouped form, while the copy-amount button copies the plain
        // integer, for example 150000 rather than 150,000.
        entrySoTien.Text = _giaDaChon.ToString("N0");

        // Hiển thị mặc định tab QR
        OnQRTabClicked(btnTabQR, EventArgs.Empty);
        // Reloads the payment-method picker each time a duration is chosen.
        LoadDanhSachHinhThucAsync();
    }

    private void OnQRTabClicked(object sender, EventArgs e)
    {
        btnTabQR.BackgroundColor = LayMauPrimary();
        btnTabChuyenKhoan.BackgroundColor = Colors.Gray;
        panelQR.IsVisible = true;
        panelChuyenKhoan.IsVisible = false;

        // A QR is requested only once a duration is chosen, so tapping the tab before that just
        // switches panels.
        if (_soThangDaChon > 0) CapNhatQRAsync();
    }

    private void OnChuyenKhoanTabClicked(object sender, EventArgs e)
    {
        btnTabQR.BackgroundColor = Colors.Gray;
        btnTabChuyenKhoan.BackgroundColor = LayMauPrimary();
        panelQR.IsVisible = false;
        panelChuyenKhoan.IsVisible = true;

        // The transfer note is built only after a duration is chosen.
        if (_soThangDaChon > 0) TaoNoiDungChuyenKhoan();
    }

    // POST TaoQRCodeChuyenKhoanMobile: body raw JSON, trả thẳng object
    private async Task CapNhatQRAsync()
    {
        // Repeats the callers' checks because the request reads both the profile and the chosen
        // values.
        if (_thanhVien == null || _soThangDaChon == 0) return;

        try
        {
            SetBusy(true);

            // Sends the chosen price and months together with the member's level name and code,
            // using empty strings when either is missing.
            var payload = new QRCodeChuyenKhoan
            {
                SoTien = _giaDaChon,
                SoThang = _soThangDaChon,
                TenGoiVIP = _thanhVien.CapDo ?? "",
                MaGoiVIP = _thanhVien.MaCapDo ?? ""
            };
            // Serialized with default options, so property names keep their PascalCase spelling in
            // the request body.
            var jsonBody = JsonSerializer.Serialize(payload);

            using var client = NewClient();
            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            var url = ApiConfig.BaseUrl + "DichVu/TaoQRCodeChuyenKhoanMobile";
            var response = await client.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var kq = JsonSerializer.Deserialize<KetQuaQRCode>(body, JsonOpts);
                // The text is always replaced, but a missing or empty QR string leaves the
                // previous image in place.
                entryNoiDungQR.Text = kq?.ThongTinChuyenKhoan ?? "";
                if (!string.IsNullOrEmpty(kq?.QRCodeBase64))
                {
                    var bytes = Convert.FromBase64String(kq.QRCodeBase64);
                    // The factory wraps the same decoded bytes in a new MemoryStream on each call,
                    // so the image can be read again, as the share handler does.
                    imgQRCode.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                }
            }
            else
            {
                // On failure the error text goes into the QR text box instead of an alert.
                entryNoiDungQR.Text = ParseError(body);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Không tạo được QR:\n" + ex.Message, "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void TaoNoiDungChuyenKhoan()
    {
        if (_thanhVien == null) return;
        // Diacritics are removed from the level name; the note is then the login name, the word
        // mua, and the plain level name.
        string tenGoiVIPnodau = VietnameseHelper.RemoveDiacritics(_thanhVien.CapDo);
        entryNoiDungCK.Text = $"{_thanhVien.TenDangNhap} mua {tenGoiVIPnodau}";
    }

    // ── GET LayDanhSachHinhThucThanhToan: trả thẳng List<object> ──
    private async Task LoadDanhSachHinhThucAsync()
    {
        try
        {
            var url = ApiConfig.BaseUrl + "DichVu/LayDanhSachHinhThucThanhToan?NgonNgu=vi";
            using var client = new HttpClient();
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // API không có header token → không gắn token ở đây
                _dsHinhThuc = JsonSerializer.Deserialize<List<HinhThucThanhToan>>(body, JsonOpts);
                // A null result becomes an empty list, and the list sorted by SoThuTu is stored
                // back so picker indexes line up with _dsHinhThuc.
                var list = (_dsHinhThuc ?? new List<HinhThucThanhToan>()).OrderBy(x => x.SoThuTu).ToList();
                _dsHinhThuc = list;
                pickerHinhThuc.ItemsSource = list.Select(x => x.TenHinhThuc).ToList();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Không tải được hình thức thanh toán:\n" + ex.Message, "OK");
        }
    }

    private void OnHinhThucChanged(object sender, EventArgs e)
    {
        // SelectedIndex is -1 when nothing is chosen, which hides the copy button.
        if (pickerHinhThuc.SelectedIndex >= 0 && _dsHinhThuc != null)
        {
            var item = _dsHinhThuc[pickerHinhThuc.SelectedIndex];
            lblSoTaiKhoan.Text = item.SoTaiKhoan;
            lblChuTaiKhoan.Text = item.ChuTaiKhoan;
            btnCopySTK.IsVisible = true;
        }
        else
        {
            btnCopySTK.IsVisible = false;
        }
    }

    private async void OnCopyQRClicked(object sender, EventArgs e)
    {
        await CopyAsync(entryNoiDungQR.Text, "thông tin chuyển khoản");
    }

    private async void OnCopySoTienClicked(object sender, EventArgs e)
    {
        // Copies the stored integer without grouping, not the formatted text in the amount box.
        await CopyAsync(_giaDaChon.ToString(), "số tiền");
    }

    private async void OnCopyNoiDungClicked(object sender, EventArgs e)
    {
        await CopyAsync(entryNoiDungCK.Text, "nội dung chuyển khoản");
    }

    private async void OnCopySoTaiKhoanClicked(object sender, EventArgs e)
    {
        await CopyAsync(lblSoTaiKhoan.Text, "số tài khoản");
    }

    private async Task CopyAsync(string text, string label)
    {
        // Null or empty text copies nothing and shows no alert.
        if (string.IsNullOrEmpty(text)) return;
        await Clipboard.SetTextAsync(text);
        await DisplayAlertAsync("Đã copy", $"Đã copy {label}.", "OK");
    }

    // Chia sẻ ảnh QR (dùng Share.RequestAsync với ShareFile)
    private async void OnShareQRClicked(object sender, EventArgs e)
    {
        try
        {
            // Only an image built from a stream, as CapNhatQRAsync sets it, can be shared.
            if (imgQRCode.Source is not StreamImageSource sis)
            {
                await DisplayAlertAsync("Thông báo", "Chưa có QR để chia sẻ.", "OK");
                return;
            }

            using var stream = await sis.Stream(CancellationToken.None);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);

            // The name is timestamped to the second, so each share writes a new file to the cache
            // folder.
            var fileName = $"QRCode_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var filePath = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllBytesAsync(filePath, ms.ToArray());

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "QR Code thanh toán",
                File = new ShareFile(filePath)
            });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Lỗi", "Không chia sẻ được QR:\n" + ex.Message, "OK");
        }
    }

    private async void OnXongClicked(object sender, EventArgs e)
    {
        // This two-button alert returns true when the first button is chosen.
        bool daThanhToan = await DisplayAlertAsync("Xác nhận",
            "Bạn đã hoàn thành thanh toán chưa?", "Đã thanh toán", "Chưa");

        if (daThanhToan)
        {
            // No payment check happens here; the page only closes after the user confirms.
            await DisplayAlertAsync("Cảm ơn", "Tài khoản sẽ được gia hạn tự động sau khi hệ thống nhận được thanh toán.", "OK");
            await Navigation.PopAsync();
        }
    }

    private void OnZaloClicked(object sender, EventArgs e)
    {
        Browser.Default.OpenAsync("https://zalo.me/0900000000", BrowserLaunchMode.SystemPreferred);
    }

    private void OnPhoneClicked(object sender, EventArgs e)
    {
        // Dialing is attempted only where the device reports support for it.
        if (PhoneDialer.Default.IsSupported)
            PhoneDialer.Default.Open("+84900000000");
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
    }

    /// <summary>
    /// Returns the message field when the body parses and has one; a body that is not JSON falls
    /// back to the raw text, and a blank body falls back to a generic message.
    /// </summary>
    private static string ParseError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiError>(body, JsonOpts);
            if (!string.IsNullOrEmpty(err?.message)) return err.message;
        }
        catch { }
        return string.IsNullOrWhiteSpace(body) ? "Có lỗi xảy ra." : body;
    }
}
