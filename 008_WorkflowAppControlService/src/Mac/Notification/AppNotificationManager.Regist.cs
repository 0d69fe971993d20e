/*
 * Adds and removes observers of named notifications on the distributed notification centre, which
 * carries notifications between processes. Every observer calls HandleNotification. Unregist
 * removes each token held in tokenList.
 */
using Foundation;

namespace WorkflowAppControlService.Mac.Notification
{
    public partial class AppNotificationManager
    {
        private static NSDistributedNotificationCenter NotificationCenter
        {
            get
            {
                return NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
            }
        }

        /// <summary>
        /// Observes the notification of that name; the token is what Unregist removes.
        /// </summary>
        private NSObject Regist(NSString notificationName)
        {
            return NotificationCenter.AddObserver(notificationName, HandleNotification);
        }

        private void Unregist()
        {
            foreach (var token in tokenList)
            {
                NotificationCenter.RemoveObserver(token);
            }
            // Clearing the list keeps a later Unregist from removing the same tokens again.
            tokenList.Clear();
        }
    }
}
