/*
 * Resolves a registered service from the running app's container, throwing if T is missing.
 */
namespace TaoQRChuyenTien;

public static class ServiceHelper
{
    public static T Get<T>() where T : class
    {
        return IPlatformApplication.Current!.Services.GetRequiredService<T>();
    }
}
