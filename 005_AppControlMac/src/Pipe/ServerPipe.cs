/*
 * Server side of the notification pipe. It listens on the client channel and answers the first
 * connection request by adopting that client's ID and posting an acceptance tagged with it.
 * WaitForConnectionAsync waits for either an event set by that handler or cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AppControl.Mac.Pipe
{
    public class ServerPipe : PipeByNotification
    {
        private readonly ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        public ServerPipe(string pipeName) : base(pipeName)
        {
        }

        protected override string NotificationNameForPost => GetServerNotificationName();

        protected override string NotificationNameForReceive => GetClientNotificationName();

        protected override void OnRequestConnectionMsgReceived(Message msg)
        {
            // The lock and the IsConnected check let only the first request win. Later requests,
            // including retries from other clients, are ignored.
            lock (this)
            {
                if (IsConnected)
                {
                    return;
                }
                IsConnected = true;
            }
            // Adopting the requester's ID ties all further data exchange to that one client.
            MessageID = msg.ID;
            PostNotification(new Message() { ID = MessageID, Type = Message.MessageType.AcceptConnection });
            lock (manualResetEvent)
            {
                manualResetEvent.Set();
            }
        }

        protected override void OnAcceptConnectionMsgReceived(Message msg)
        {
            // 処理はしない
        }

        public Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            if (IsConnected)
            {
                // Already connected, so the returned task finishes without waiting.
                return Task.Run(() => { });
            }
            lock (manualResetEvent)
            {
                // A connection accepted since the check above keeps its signal.
                if (!IsConnected)
                {
                    manualResetEvent.Reset();
                }
            }
            return Task.Run(() =>
            {
                WaitHandle.WaitAny(new[] { manualResetEvent, cancellationToken.WaitHandle });
                // Throws OperationCanceledException when cancellation ended the wait, so the task
                // ends cancelled rather than completed.
                cancellationToken.ThrowIfCancellationRequested();
            }, cancellationToken);
        }
    }
}
