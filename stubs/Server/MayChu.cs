// Server stand-in for the app's outside servers, on 127.0.0.1: the VietQR bank directory
// (GET /v2/banks, from banks.json) and a plain stand-in of the account service (DichVuTaiKhoan).
using System.Text.Json;

namespace MayChuGia;

public static class MayChu
{
    /// <summary>Builds the stand-in bound to 127.0.0.1 on the given port.</summary>
    public static WebApplication Tao(int cong)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{cong}");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddSingleton<KhoDuLieu>();
        var app = builder.Build();
        DichVuTaiKhoan.Map(app, app.Services.GetRequiredService<KhoDuLieu>());

        // Danh bạ ngân hàng VietQR.
        app.MapGet("/v2/banks", () =>
        {
            var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "banks.json"))).RootElement;
            return Results.Json(new { code = "00", desc = $"Get Bank list successful! Total {data.GetArrayLength()} banks", data });
        });
        return app;
    }
}
