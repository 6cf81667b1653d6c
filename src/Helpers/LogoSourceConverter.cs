using System.Globalization;

namespace TaoQRChuyenTien.Helpers;

/// <summary>Đường dẫn file hoặc URL logo → ImageSource.</summary>
public class LogoSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string duongDan || string.IsNullOrWhiteSpace(duongDan)) return null;
        // Any "http"-prefixed string, https too, loads as a URI (a malformed one throws); anything
        // else is a file path.
        return duongDan.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? ImageSource.FromUri(new Uri(duongDan))
            : ImageSource.FromFile(duongDan);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
