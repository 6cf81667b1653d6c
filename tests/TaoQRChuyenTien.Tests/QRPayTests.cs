/*
 * Checks that VietQR payload building and its CRC produce fixed expected strings.
 */
using TaoQRChuyenTien.VietQR;

namespace TaoQRChuyenTien.Tests;

public class QRPayTests
{
    [Fact]
    public void QrCoSoTienVaNoiDung_DungChuoiVietQR()
    {
        var chuoi = QRPay.InitVietQR("970415", "0123456789", "150000", "Tien nha thang 12", null).Build();
        Assert.Equal("00020101021238540010A00000072701240006970415011001234567890208QRIBFTTA530370454061500005802VN62210817Tien nha thang 12630481E8", chuoi);
    }

    [Fact]
    public void QrTinh_KhongSoTienKhongNoiDung()
    {
        var chuoi = QRPay.InitVietQR("970415", "0123456789", null, null, null).Build();
        Assert.StartsWith("000201010211", chuoi);
        Assert.DoesNotContain("5406", chuoi);
        // Drops the last 8 characters, the CRC field, and checks that no 62 appears from the
        // country field onward, so no additional-data block was added.
        Assert.DoesNotContain("62", chuoi[..^8].Substring(chuoi.IndexOf("5802VN")));
        Assert.Equal(QRPay.Crc16(chuoi[..^4]).ToString("X4"), chuoi[^4..]);
        // 123456789 is the standard CRC check input, and 29B1 is the CRC-16/CCITT-FALSE check
        // value for it.
        Assert.Equal("29B1", QRPay.Crc16("123456789").ToString("X4"));
    }
}
