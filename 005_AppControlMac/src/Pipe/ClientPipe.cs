/*
 * Client side of the notification pipe. It posts on the client channel, listens on the server
 * channel, and tags its messages with a new random ID for each instance. Connect repeatedly posts
 * a connection request and waits up to one interval for the server's acceptance, which the
 * notification handler signals through the event.
 */
using System;
using System.Threading;

namespace AppControl.Mac.Pipe
{
    public class ClientPipe : PipeByNotification
    {
        private readonly ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        private static readonly int RetryIntervalMS = 1000;

        public ClientPipe(string pipeName) : base(pipeName)
        {
            MessageID = Guid.NewGuid().ToString("N");
        }

        protected override string NotificationNameForPost => GetClientNotificationName();
        protected override string NotificationNameForReceive => GetServerNotificationName();

        protected override void OnRequestConnectionMsgReceived(Message msg)
        {
            // 処理はしない
        }

        protected override void OnAcceptConnectionMsgReceived(Message msg)
        {
            // Every client using this pipe name hears the same server channel, so acceptances
            // carrying another client's ID are ignored.
            if (!IsValidMessage(msg))
            {
                return;
            }
            IsConnected = true;
            lock (manualResetEvent)
            {
                manualResetEvent.Set();
            }
        }


        public void Connect(int timeout)
        {
            // Example: a timeout of 3500 gives 3 attempts of about one second each. Any timeout
            // below 1000, including zero, still gives one attempt.
            int retryCount = timeout / RetryIntervalMS;
            if (retryCount <= 0)
            {
                retryCount = 1;
            }
            for (int i = 0; i < retryCount; i++)
            {
                lock (manualResetEvent)
                {
                    // Reset before posting so that a signal left over from an earlier attempt
                    // cannot end this wait early.
                    manualResetEvent.Reset();
                }
                PostNotification(new Message() { ID = MessageID, Type = Message.MessageType.StartConnection });
                manualResetEvent.WaitOne(RetryIntervalMS);
                if (IsConnected)
                {
                    return;
                }
            }
            throw new TimeoutException("Connect timeout.");
        }
    }
}
