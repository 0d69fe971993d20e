// Stand-in for AppKit.NSWorkspace of the Apple bindings: launching an application starts the
// executable at its path (a .dll is started with dotnet).
using System.Diagnostics;
using Foundation;

namespace AppKit
{
    public enum NSWorkspaceLaunchOptions
    {
        Default
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public NSRunningApplication LaunchApplication(NSUrl url, NSWorkspaceLaunchOptions options, NSDictionary configuration, out NSError error)
        {
            error = null;
            try
            {
                var start = url.Path.EndsWith(".dll") ? new ProcessStartInfo("dotnet", "\"" + url.Path + "\"") : new ProcessStartInfo(url.Path);
                start.UseShellExecute = false;
                return new NSRunningApplication() { ProcessIdentifier = Process.Start(start).Id };
            }
            catch (System.Exception)
            {
                error = new NSError();
                return null;
            }
        }
    }
}
