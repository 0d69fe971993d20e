/*
 * Returns the path of the user's Application Support folder joined with this app's bundle
 * identifier, creating that folder when missing. Returns null when the Application Support URL
 * cannot be obtained.
 */
using Foundation;
using System.IO;

namespace WorkflowAppControlService.Mac.Plist
{
    public static class AppDirectoryUtil
    {
        public static string CreateAppDirIfNeeded()
        {
            NSError error;
            var url = NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User, null, false, out error);
            if (error != null)
            {
                return null;
            }

            // For bundle com.example.svc under /Users/u/Library/Application Support, this gives
            // /Users/u/Library/Application Support/com.example.svc.
            var appDir = new DirectoryInfo(Path.Combine(url.FilePathUrl.Path, NSBundle.MainBundle.BundleIdentifier));
            if (!appDir.Exists)
            {
                appDir.Create();
            }

            return appDir.FullName;
        }
    }
}
