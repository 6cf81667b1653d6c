using System.Globalization;
using System.Text;

namespace TaoQRChuyenTien.Helpers;

public static class VietnameseHelper
{
    /// <summary>
    /// Chuyển chuỗi có dấu → không dấu.
    /// Ví dụ: "Trần Văn Bình" → "Tran Van Binh"
    /// </summary>
    public static string RemoveDiacritics(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        // Chuyển đ/Đ trước (Unicode đặc biệt)
        text = text.Replace('đ', 'd').Replace('Đ', 'D');

        // Decompose → bỏ combining marks → recompose
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);

        foreach (var c in normalized)
        {
            // Only non-spacing marks are removed. Spacing characters and other scripts pass
            // through unchanged.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
