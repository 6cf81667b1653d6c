/*
 * iOS entry point that starts UIKit with AppDelegate as the delegate class.
 */
using ObjCRuntime;
using UIKit;

namespace TaoQRChuyenTien
{
    public class Program
    {
        private static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
