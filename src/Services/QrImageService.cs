/*
 * Turns a saved transfer record into a VietQR payload and renders it as a PNG. QRCoder encodes the
 * payload, and SkiaSharp redraws that image on a white canvas extended downward by the caption
 * height. It optionally overlays a centred logo, draws each caption centred beneath, and encodes
 * the result. Which captions appear, and their colours and sizes, come from the record's display
 * flags and style fields.
 */
using QRCoder;
using SkiaSharp;
using TaoQRChuyenTien.Models;
using TaoQRChuyenTien.VietQR;

namespace TaoQRChuyenTien.Services;

public class QrImageService
{
    /// <summary>
    /// One caption row; Size serves both as the font size in pixels and as the height the row
    /// reserves on the canvas.
    /// </summary>
    private record TextLine(string Text, string ColorHex, double Size, bool Bold = false, bool Italic = false);

    // ── Tạo chuỗi VietQR từ dữ liệu người dùng ──────────────────────────────
    public string TaoChuoiVietQR(QrDaTao qr)
    {
        // Truyền null cho amount/message rỗng — VietQR bỏ qua field để tối đa khả năng tương thích
        string? soTien = qr.SoTien.HasValue && qr.SoTien.Value > 0 ? qr.SoTien.Value.ToString() : null;
        string? noiDung = string.IsNullOrWhiteSpace(qr.NoiDungChuyenTien) ? null : qr.NoiDungChuyenTien;

        // A missing bank BIN becomes an empty string rather than null before it reaches the
        // payload builder.
        return QRPay.InitVietQR(
            qr.BinNganHang ?? "",
            qr.SoTaiKhoan,
            soTien,
            noiDung,
            null)
            .Build();
    }

    // ── Tạo QR PNG + hiển thị text bên dưới qua SkiaSharp ───────────────────
    public byte[] RenderPng(QrDaTao qr, byte[]? logoBytes = null)
    {
        var vietQrString = TaoChuoiVietQR(qr);

        // Bước 1: tạo QR image bằng QRCoder
        using var qrGenerator = new QRCodeGenerator();
        // Error-correction level Q tolerates about a quarter of the modules being damaged, which
        // leaves room for the logo covering the centre.
        using var qrCodeData  = qrGenerator.CreateQrCode(vietQrString, QRCodeGenerator.ECCLevel.Q);
        using var qrPngCode   = new PngByteQRCode(qrCodeData);

        // pixelsPerModule=20 → QR đủ nét khi phóng to
        var qrPngBytes = qrPngCode.GetGraphic(pixelsPerModule: 20, drawQuietZones: true);
        using var qrSkData  = SkiaSharp.SKData.CreateCopy(qrPngBytes);
        using var qrSkImage = SkiaSharp.SKImage.FromEncodedData(qrSkData);
        using var qrBitmap  = SkiaSharp.SKBitmap.FromImage(qrSkImage);

        var qrWidth = qrBitmap.Width;
        var textLineList = BuildTextLines(qr);

        var padding      = 24f;
        var lineSpacing  = 14f;

        // Example: two captions of size 32 and 20 add 24 + (32 + 14) + (20 + 14) = 104 pixels
        // below the QR; with no captions, only the 24 px top padding is added.
        var textHeight = padding; // top padding
        foreach (var line in textLineList)
            textHeight += (float)line.Size + lineSpacing;

        // Bước 2: tạo canvas mới kích thước QR + text area
        var surfaceInfo = new SKImageInfo(qrWidth, qrBitmap.Height + (int)textHeight);
        using var surface = SKSurface.Create(surfaceInfo);
        var canvas = surface.Canvas;

        // Nền trắng
        canvas.Clear(SKColors.White);

        // Vẽ QR
        canvas.DrawBitmap(qrBitmap, 0, 0);

        // Bước 3: vẽ logo lên giữa QR (nếu có)
        if (qr.HienLogo && logoBytes != null && logoBytes.Length > 0)
            VeLogoGiua(canvas, qrBitmap, logoBytes);

        // Bước 4: vẽ text bên dưới QR
        using var paint = new SKPaint { IsAntialias = true };

        // Each row first advances by its size to reach the baseline, then by the spacing,
        // mirroring the height sum above so the last row fits.
        float currentY = qrBitmap.Height + padding;
        foreach (var line in textLineList)
        {
            // Bold wins if both flags are set, but BuildTextLines never sets both.
            var fontStyle = line.Bold ? SKFontStyle.Bold :
                            line.Italic ? SKFontStyle.Italic : SKFontStyle.Normal;
            using var typeface = SKTypeface.FromFamilyName("Arial", fontStyle);
            using var font     = new SKFont(typeface, (float)line.Size);
            paint.Color        = ParseColor(line.ColorHex);

            currentY += (float)line.Size; // baseline offset
            canvas.DrawText(line.Text, qrWidth / 2f, currentY, SKTextAlign.Center, font, paint);
            currentY += lineSpacing;
        }

        // Bước 5: export PNG
        using var image = surface.Snapshot();
        using var data  = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    // ── Vẽ logo vào giữa QR ─────────────────────────────────────────────────
    private static void VeLogoGiua(SKCanvas canvas, SKBitmap qrBitmap, byte[] logoBytes)
    {
        using var logoSkData  = SkiaSharp.SKData.CreateCopy(logoBytes);
        using var logoSkImage = SkiaSharp.SKImage.FromEncodedData(logoSkData);
        // Undecodable logo bytes make the method return without drawing, leaving the plain QR.
        if (logoSkImage == null) return;
        using var logoBitmap  = SKBitmap.FromImage(logoSkImage);
        if (logoBitmap == null) return;

        // Example: a 500 px QR gets a 100 px logo at (200, 200), with a 12 px white rounded
        // backing spanning 188 to 312 on each axis.
        var logoSize = qrBitmap.Width * 0.20f;
        var logoX    = (qrBitmap.Width  - logoSize) / 2f;
        var logoY    = (qrBitmap.Height - logoSize) / 2f;

        var logoRect  = new SKRect(logoX, logoY, logoX + logoSize, logoY + logoSize);
        var padding   = logoSize * 0.12f;
        var bgRect    = new SKRect(
            logoX - padding, logoY - padding,
            logoX + logoSize + padding, logoY + logoSize + padding);

        using (var bgPaint = new SKPaint { Color = SKColors.White, IsAntialias = true })
            canvas.DrawRoundRect(bgRect, 12, 12, bgPaint);
        canvas.DrawBitmap(logoBitmap, logoRect);
    }

    // ── Xây dựng danh sách dòng text ────────────────────────────────────────
    private static List<TextLine> BuildTextLines(QrDaTao qr)
    {
        var lines = new List<TextLine>();

        // SoTien is nullable, so a null amount fails the > 0 test and hides the row; N0 groups
        // thousands using the current culture.
        if (qr.HienSoTien && qr.SoTien > 0)
            lines.Add(new TextLine($"{qr.SoTien:N0}đ",
                qr.MauChuSoTien, qr.SizeChuSoTien, Bold: true));

        if (qr.HienNoiDungChuyenTien && !string.IsNullOrWhiteSpace(qr.NoiDungChuyenTien))
            lines.Add(new TextLine(qr.NoiDungChuyenTien,
                qr.MauChuGhiChu, qr.SizeChuGhiChu));

        if (qr.HienTenNganHang && !string.IsNullOrWhiteSpace(qr.TenNganHang))
            lines.Add(new TextLine(qr.TenNganHang,
                qr.MauChuNganHang, qr.SizeChuNganHang));

        // Holder name and account number share one row, joined by a bullet and drawn in the
        // bank-name style; either one alone still yields a row.
        var chuTaiKhoanParts = new List<string>();
        if (qr.HienTenChuTaiKhoan && !string.IsNullOrWhiteSpace(qr.ChuTaiKhoan))
            chuTaiKhoanParts.Add(qr.ChuTaiKhoan);
        if (qr.HienSoTaiKhoan && !string.IsNullOrWhiteSpace(qr.SoTaiKhoan))
            chuTaiKhoanParts.Add(qr.SoTaiKhoan);
        if (chuTaiKhoanParts.Count > 0)
            lines.Add(new TextLine(string.Join(" • ", chuTaiKhoanParts),
                qr.MauChuNganHang, qr.SizeChuNganHang));

        // The label row has no display flag, so any non-blank Nhan is drawn, in italics.
        if (!string.IsNullOrWhiteSpace(qr.Nhan))
            lines.Add(new TextLine(qr.Nhan,
                qr.MauChuNhan, qr.SizeChuNhan, Italic: true));

        return lines;
    }

    private static SKColor ParseColor(string hex)
    {
        try { return SKColor.Parse(hex); }
        catch { return SKColors.Black; }
    }
}
