// Stand-in for CommunityToolkit.Maui, which the registry here does not serve: only the members
// that TaoQRChuyenTien calls, written from its callers.
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>Nothing to register: the popup and converter need no services.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A popup's content, shown by ShowPopupAsync as a modal page.</summary>
    public class Popup : ContentView
    {
        internal TaskCompletionSource? DongLai;
        internal ContentPage? Trang;

        /// <summary>Closes the modal page and ends the ShowPopupAsync that showed it.</summary>
        public async Task CloseAsync(CancellationToken token = default)
        {
            if (Trang is { } trang)
            {
                Trang = null;
                await trang.Navigation.PopModalAsync();
            }
            DongLai?.TrySetResult();
        }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    using CommunityToolkit.Maui.Views;

    public static class PopupExtensions
    {
        /// <summary>Shows the popup as a modal page over the page and waits until it closes.</summary>
        public static async Task ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        {
            popup.DongLai = new TaskCompletionSource();
            popup.Trang = new ContentPage { Content = popup, BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent };
            await page.Navigation.PushModalAsync(popup.Trang);
            await popup.DongLai.Task.WaitAsync(token);
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>True when the bound value is not null.</summary>
    public class IsNotNullConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
