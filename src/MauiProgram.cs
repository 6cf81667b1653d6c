/*
 * Builds the MauiApp by registering the App type, the community toolkit, two fonts and the
 * dependency container that pages and view models resolve from. Database, API, QR image and
 * license services plus the shared HttpClient are singletons, so one instance lives as long as the
 * app. Every page and view model is transient, so each resolution gets a fresh instance. Build
 * must run last, after all registrations.
 */
using System.Net.Http; // Để inject HttpClient
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using TaoQRChuyenTien.Data;
using TaoQRChuyenTien.Services;
using TaoQRChuyenTien.ViewModels;
using TaoQRChuyenTien.Views;

namespace TaoQRChuyenTien;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        // Fonts are registered under the alias on the right, so styles must use the alias and not
        // the file name.
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });
        // Singleton cho Database và Services
        builder.Services.AddSingleton<DatabaseService>();
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<QrImageService>();
        // Thêm HttpClient vào DI
        builder.Services.AddSingleton<HttpClient>(); // Đây là cách register HttpClient phổ biến trong MAUI (dùng HttpClient trực tiếp thay vì factory)
                                                     // Đăng ký AppShell
        builder.Services.AddSingleton<AppShell>();

        // Pages cho TaoQR
        builder.Services.AddTransient<PageDangNhap>();
        // Each view model is registered beside its page so the page's constructor can receive it
        // by injection, and revisiting a page starts with new state.
        builder.Services.AddTransient<ChiaSeQRViewModel>();
        builder.Services.AddTransient<ChiaSeQRPage>();
        builder.Services.AddTransient<NganHangViewModel>();
        builder.Services.AddTransient<NganHangPage>();
        builder.Services.AddTransient<QrDaTaoViewModel>();
        builder.Services.AddTransient<QrDaTaoPage>();
        builder.Services.AddTransient<ThongTinViewModel>();
        builder.Services.AddTransient<ThongTinPage>();
        builder.Services.AddTransient<ThemSuaTaiKhoanViewModel>();
        builder.Services.AddTransient<ThemSuaTaiKhoanPage>();
        builder.Services.AddTransient<ThemSuaQrViewModel>();
        builder.Services.AddTransient<ThemSuaQrPage>();
        builder.Services.AddTransient<TaoQRViewModel>();
        builder.Services.AddTransient<TaoQRPage>();
        builder.Services.AddTransient<XemQRViewModel>();
        builder.Services.AddTransient<XemQRPage>();
        // As a singleton, LicenseService shares one state with every transient view model that
        // takes it.
        builder.Services.AddSingleton<LicenseService>();

        builder.Services.AddTransient<NoiDungChuyenKhoanMauViewModel>();
        builder.Services.AddTransient<NoiDungChuyenKhoanMauPage>();
        // ViewModel và Page cho MayTinh
        builder.Services.AddTransient<MayTinhViewModel>();
        builder.Services.AddTransient<Views.MayTinhPage>();

        // ServiceHelper later resolves from this built container through
        // IPlatformApplication.Current.
        return builder.Build();
    }
}
