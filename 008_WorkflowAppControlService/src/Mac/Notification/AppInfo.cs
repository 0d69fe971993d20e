/*
 * Holds one app's bundle ID, its push-scan plist path, and the parsed plist contents.
 */
namespace WorkflowAppControlService.Mac.Notification
{
    public class AppInfo
    {
        public string BundleID { get; set; }
        public string PushScanPlistPath { get; set; }
        public PushScanAppInfo PushScanAppInfo { get; set; }
    }
}
