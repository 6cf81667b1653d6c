/*
 * Registers the iOS application delegate, whose app is built by MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace TaoQRChuyenTien
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
