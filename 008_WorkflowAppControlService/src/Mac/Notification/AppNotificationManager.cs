/*
 * Listens for three named notifications (FinishLaunching, UpdateNETServer, UpdateUSBServer) whose
 * object is a string naming an app. From that string it builds an AppInfo and parses the app's
 * push-scan plist, then raises the matching C# event. A bundle-ID-only string gets its plist path
 * derived from the user's Library container. A bundle ID with an explicit path is marked OEM and
 * dropped before any event is raised. Registration tokens from the constructor are kept for
 * Unregist, which Dispose calls once.
 */
using Foundation;
using System;
using System.Collections.Generic;

namespace WorkflowAppControlService.Mac.Notification
{
    public partial class AppNotificationManager : IDisposable
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not hit
        /// a null delegate.
        /// </summary>
        public event EventHandler<AppInfo> FinishLaunchingReceived = (s, a) => { };
        public event EventHandler<AppInfo> UpdateNETServerReceived = (s, a) => { };
        public event EventHandler<AppInfo> UpdateUSBServerReceived = (s, a) => { };

        /// <summary>
        /// A new NSString is built on each access; comparisons below use its string value, so
        /// identity does not matter.
        /// </summary>
        private static NSString FinishLaunchingNotificationName
        {
            get
            {
                return new NSString("FinishLaunching");
            }
        }
        private static NSString UpdateNETServerNotificationName
        {
            get
            {
                return new NSString("UpdateNETServer");
            }
        }
        private static NSString UpdateUSBServerNotificationName
        {
            get
            {
                return new NSString("UpdateUSBServer");
            }
        }

        private readonly List<NSObject> tokenList = new List<NSObject>();

        private bool disposed;

        public AppNotificationManager()
        {
            // Each Regist call returns a token that is stored for unregistering on Dispose.
            tokenList.Add(Regist(FinishLaunchingNotificationName));
            tokenList.Add(Regist(UpdateNETServerNotificationName));
            tokenList.Add(Regist(UpdateUSBServerNotificationName));
        }

        private void HandleNotification(NSNotification notification)
        {
            bool isOEM;
            var appInfo = GetAppInfo(notification, out isOEM);
            // OEM notifications, and objects that cannot be parsed, end here with no event raised.
            if (isOEM || appInfo == null)
            {
                return;
            }

            // A plist that cannot be read also suppresses the event, so subscribers always receive
            // a filled PushScanAppInfo.
            var pushScanAppInfo = PushScanAppInfoParser.ParseFrom(appInfo.PushScanPlistPath);
            if (pushScanAppInfo == null)
            {
                return;
            }
            
            appInfo.PushScanAppInfo = pushScanAppInfo;
            // Only the name selects the event; the AppInfo passed is built the same way for all
            // three.
            if (notification.Name.Equals(FinishLaunchingNotificationName.ToString()))
            {
                FinishLaunchingReceived(this, appInfo);
            }
            else if (notification.Name.Equals(UpdateNETServerNotificationName.ToString()))
            {
                UpdateNETServerReceived(this, appInfo);
            }
            else if (notification.Name.Equals(UpdateUSBServerNotificationName.ToString()))
            {
                UpdateUSBServerReceived(this, appInfo);
            }
        }

        private AppInfo GetAppInfo(NSNotification notification, out bool isOEM)
        {
            isOEM = false;
            // A non-string object, or a missing one, yields null.
            var receivedObj = notification.Object as NSString;
            var objString = receivedObj?.ToString();
            if (objString == null)
            {
                return null;
            }

            AppInfo appInfo = new AppInfo();
            // "com.example.scan" gives one part; "com.example.scan;/path/PushScan.plist" gives two
            // parts and sets isOEM. Three or more parts, as in "a;b;c", return null.
            var separated = objString.Split(';');
            // bundleId
            if (separated != null && separated.Length == 1)
            {
                // if received only bundle identifier, use default plist path
                appInfo.BundleID = separated[0];
                // A failure to locate the user Library folder makes the whole notification
                // unusable.
                var plistPath = GetPushScanPlistPath(appInfo.BundleID);
                if (plistPath == null)
                {
                    return null;
                }
                appInfo.PushScanPlistPath = plistPath;
            }
            // bundleId;plistPath
            else if (separated != null && separated.Length == 2)
            {
                appInfo.BundleID = separated[0];
                appInfo.PushScanPlistPath = separated[1];
                isOEM = true;
            }
            else
            {
                return null;
            }

            return appInfo;
        }

        private string GetPushScanPlistPath(string bundleID)
        {
            NSError error;
            var url = NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.LibraryDirectory, NSSearchPathDomain.User, null, false, out error);
            if (error != null)
            {
                return null;
            }
            // With a Library path of /Users/u/Library and bundle com.example.scan, this gives
            // /Users/u/Library/Containers/com.example.scan/Data/Library/Application
            // Support/com.example.scan/PushScan.plist.
            return url.FilePathUrl.Path + "/Containers/" + bundleID + "/Data/Library/Application Support/" + bundleID + "/PushScan.plist";
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are ignored, so Unregist runs at most once.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                Unregist();
            }

            disposed = true;
        }
    }
}
