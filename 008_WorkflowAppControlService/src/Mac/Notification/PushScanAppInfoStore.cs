/*
 * Holds the latest AppInfo raised by any of the three AppNotificationManager events and saves it
 * as a one-entry plist. That plist maps bundle ID to push-scan plist path and lives in this app's
 * Application Support folder. On construction the file is loaded back and the app plist is
 * re-parsed, so a launcher can act before any new notification arrives. Dispose removes the three
 * subscriptions.
 */
using Foundation;
using System.IO;

namespace WorkflowAppControlService.Mac.Notification
{
    public class PushScanAppInfoStore : System.IDisposable
    {
        public AppInfo AppInfo { get; private set; }

        private readonly AppNotificationManager appNotificationManager;

        /// <summary>
        /// Path of pushScanApp.plist inside the folder returned by AppDirectoryUtil.
        /// </summary>
        private readonly string pushScanAppPlistPath;

        private bool disposed;

        public PushScanAppInfoStore(AppNotificationManager appNotificationManager)
        {
            this.appNotificationManager = appNotificationManager;
            appNotificationManager.FinishLaunchingReceived += new System.EventHandler<AppInfo>(AppInfoReceived);
            appNotificationManager.UpdateNETServerReceived += new System.EventHandler<AppInfo>(AppInfoReceived);
            appNotificationManager.UpdateUSBServerReceived += new System.EventHandler<AppInfo>(AppInfoReceived);
            // If the folder cannot be resolved this returns null, Path.Combine then throws, and
            // construction fails.
            var appDirPath = Plist.AppDirectoryUtil.CreateAppDirIfNeeded();
            pushScanAppPlistPath = Path.Combine(appDirPath, "pushScanApp.plist");
            // Null when no usable saved file exists; AppLauncher then does nothing until a
            // notification arrives.
            AppInfo = Load(pushScanAppPlistPath);
        }

        private void AppInfoReceived(object sender, AppInfo appInfo)
        {
            // Every event overwrites the stored app, so the most recent notifying app wins.
            AppInfo = appInfo;
            Save(appInfo, pushScanAppPlistPath);
        }

        private static AppInfo Load(string pushScanAppPlistPath)
        {
            var dict = NSDictionary.FromFile(pushScanAppPlistPath);
            if (dict == null)
            {
                return null;
            }

            // The saved format holds exactly one bundle ID entry; anything else is ignored as
            // invalid.
            if (dict.Keys.Length != 1)
            {
                return null;
            }

            var bundleId = dict.Keys[0] as NSString;
            var bundleIDStr = bundleId?.ToString();
            if (bundleIDStr == null)
            {
                return null;
            }

            var plistPath = dict.ObjectForKey(dict.Keys[0]) as NSString;
            var plistPathStr = plistPath?.ToString();
            if (plistPathStr == null)
            {
                return null;
            }

            // The app plist is parsed again here, so AppPath reflects the plist's current contents
            // rather than a saved copy.
            var pushScanAppInfo = PushScanAppInfoParser.ParseFrom(plistPathStr);
            if (pushScanAppInfo == null)
            {
                return null;
            }

            return new AppInfo { BundleID = bundleIDStr, PushScanPlistPath = plistPathStr, PushScanAppInfo = pushScanAppInfo };
        }

        private static void Save(AppInfo appInfo, string pushScanAppPlistPath)
        {
            // A fresh dictionary on every save means the file only ever holds the latest app.
            var appPathDict = (NSDictionary)new NSMutableDictionary();
            appPathDict[appInfo.BundleID] = new NSString(appInfo.PushScanPlistPath);
            // The true flag writes to a temporary file first and then replaces the target.
            appPathDict.WriteToFile(pushScanAppPlistPath, true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // A new delegate for the same instance method compares equal to the one added, so
                // these removals detach the original handlers.
                appNotificationManager.FinishLaunchingReceived -= new System.EventHandler<AppInfo>(AppInfoReceived);
                appNotificationManager.UpdateNETServerReceived -= new System.EventHandler<AppInfo>(AppInfoReceived);
                appNotificationManager.UpdateUSBServerReceived -= new System.EventHandler<AppInfo>(AppInfoReceived);
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
