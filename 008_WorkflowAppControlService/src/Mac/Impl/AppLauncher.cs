/*
 * Starts the push-scan app recorded in PushScanAppInfoStore unless no app is stored or one with
 * its bundle ID is already running. After a successful launch request, the method blocks until
 * AppNotificationManager raises FinishLaunchingReceived for that bundle ID, or for at most 30
 * seconds.
 */
using AppKit;
using Foundation;
using System.Threading;
using WorkflowAppControlService.Interface;
using WorkflowAppControlService.Mac.Notification;

namespace WorkflowAppControlService.Mac.Impl
{
    public class AppLauncher : IAppLauncher
    {
        private readonly AppNotificationManager appNotificationManager;

        private readonly PushScanAppInfoStore pushScanAppInfoStore;

        public AppLauncher(AppNotificationManager appNotificationManager, PushScanAppInfoStore pushScanAppInfoStore)
        {
            this.appNotificationManager = appNotificationManager;
            this.pushScanAppInfoStore = pushScanAppInfoStore;
        }

        public void Launch()
        {
            if (pushScanAppInfoStore.AppInfo == null)
            {
                return;
            }

            if (IsRunning())
            {
                return;
            }

            using var manualResetEvent = new ManualResetEvent(false);
            // Finish-launching notifications from apps with other bundle IDs leave the event
            // unsignalled.
            System.EventHandler<AppInfo> appNotificationReceived = (sender, appInfo) =>
            {
                if (appInfo.BundleID.Equals(pushScanAppInfoStore.AppInfo.BundleID))
                {
                    manualResetEvent.Set();
                }
            };
            // Subscribing before the launch call keeps a notification that arrives quickly from
            // being missed; the finally block removes the handler on every exit path.
            appNotificationManager.FinishLaunchingReceived += appNotificationReceived;
            try
            {
                NSError error;
                NSWorkspace.SharedWorkspace.LaunchApplication(new NSUrl(pushScanAppInfoStore.AppInfo.PushScanAppInfo.AppPath, false), NSWorkspaceLaunchOptions.Default, new NSDictionary(), out error);
                // On a launch error, the method returns at once without waiting.
                if (error != null)
                {
                    return;
                }

                // Whether the wait timed out is not checked; Launch returns the same way in both
                // cases.
                manualResetEvent.WaitOne(30000);
            }
            finally
            {
                appNotificationManager.FinishLaunchingReceived -= appNotificationReceived;
            }
        }

        private bool IsRunning()
        {
            if (pushScanAppInfoStore.AppInfo == null)
            {
                return false;
            }

            var runningApplications = NSRunningApplication.GetRunningApplications(pushScanAppInfoStore.AppInfo.BundleID);
            // A null array from the lookup makes the lifted comparison false, so it counts as not
            // running.
            return runningApplications?.Length >= 1;
        }
    }
}
