/*
 * Emulates a byte pipe between processes using distributed notifications. Each message is
 * serialized to XML and posted as the notification object, under a name built from the side and
 * the pipe name. The constructor registers a handler for the opposite side's name. That handler
 * deserializes each message, passes connection requests and acceptances to subclasses, and appends
 * data messages with a matching ID to a receive buffer. Write posts the bytes as one data message,
 * Read waits on the buffer for up to ReadTimeout, and Dispose removes the observer.
 */
using Foundation;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AppControl.Mac.Pipe
{
    public abstract class PipeByNotification : IDisposable
    {
        /// <summary>
        /// Serialized with XmlSerializer, so it keeps public settable properties and a
        /// parameterless constructor. Data is written as base64 text.
        /// </summary>
        public class Message
        {
            public enum MessageType
            {
                [XmlEnum("StartConnection")]
                StartConnection,
                [XmlEnum("AcceptConnection")]
                AcceptConnection,
                [XmlEnum("Message")]
                Message
            };
            public MessageType Type { get; set; }
            public string ID { get; set; }
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// Holds the observer returned at registration and removes it from the distributed center
        /// on Dispose.
        /// </summary>
        protected class TokenForUnregist : IDisposable
        {
            private NSObject token;

            public TokenForUnregist(NSObject token)
            {
                this.token = token;
            }
            #region IDisposable Support
            private bool disposed = false;
            public void Dispose()
            {
                Dispose(true);
            }

            private void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }
                if (disposing)
                {
                    (NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter).RemoveObserver(token);
                    token = null;
                }

                disposed = true;
            }
            #endregion
        }

        private string pipeName;
        private TokenForUnregist token;
        
        /// <summary>
        /// Milliseconds that Read waits for incoming data before it throws.
        /// </summary>
        public int ReadTimeout { get; set; } = 10000;

        private readonly ISyncOneTimeReadBuffer receiveBuffer = new SyncOneTimeReadBuffer();
        /// <summary>
        /// Data is accepted only when the message ID equals this value. The client sets it at
        /// construction, and the server takes it from the first connection request it accepts.
        /// </summary>
        protected string MessageID { get; set; }

        protected abstract void OnRequestConnectionMsgReceived(Message msg);
        protected abstract void OnAcceptConnectionMsgReceived(Message msg);

        public bool IsConnected { get; protected set; }

        protected abstract string NotificationNameForPost { get; }
        protected abstract string NotificationNameForReceive { get; }

        protected PipeByNotification(string pipeName)
        {
            this.pipeName = pipeName;
            // pipeName is assigned first because the overridden name properties build the name
            // from it, and those overrides run here in the base constructor, before any subclass
            // constructor body.
            token = RegisterHandler(NotificationNameForReceive, HandleNotification);
        }

        private void HandleNotification(NSNotification notification)
        {
            var nsString = notification.Object as NSString;
            // Notifications whose object is not a string are dropped.
            if (nsString == default(NSString))
            {
                return;
            }

            // A document containing a DTD makes the reader throw, and no resolver is available for
            // external references.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            var msg = new XmlSerializer(typeof(Message)).Deserialize(XmlReader.Create(new StringReader(nsString), readerSettings)) as Message;
            switch (msg.Type)
            {
                case Message.MessageType.StartConnection:
                    OnRequestConnectionMsgReceived(msg);
                    break;

                case Message.MessageType.AcceptConnection:
                    OnAcceptConnectionMsgReceived(msg);
                    break;

                case Message.MessageType.Message:
                    // Data carrying another ID is discarded. So is any data the server receives
                    // before it has adopted an ID, since MessageID is still null then.
                    if (!IsValidMessage(msg))
                    {
                        return;
                    }
                    receiveBuffer.Write(msg.Data, 0, msg.Data.Length);
                    break;
            }
        }

        /// <summary>
        /// A null message or null ID gives false, and the comparison is ordinal.
        /// </summary>
        protected bool IsValidMessage(Message msg)
        {
            return msg?.ID?.Equals(MessageID) ?? false;
        }

        protected NSString GetServerNotificationName()
        {
            return new NSString("Server_" + pipeName);
        }

        protected NSString GetClientNotificationName()
        {
            return new NSString("Client_" + pipeName);
        }

        private TokenForUnregist RegisterHandler(string name, Action<NSNotification> handler)
        {
            var notificationCenter = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
            return new TokenForUnregist(notificationCenter.AddObserver(new NSString(name), handler));
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // Copies just the requested slice and sends it as a single notification, however large
            // it is.
            PostNotification(new Message() { ID = MessageID, Type = Message.MessageType.Message, Data = buffer.AsSpan(offset, count).ToArray() });
        }

        protected void PostNotification(Message message)
        {
            var stringWriter = new StringWriter();
            new XmlSerializer(typeof(Message)).Serialize(stringWriter, message);
            (NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter).PostNotificationName(NotificationNameForPost, stringWriter.ToString(), null, true);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // -1 from the buffer means the wait timed out with nothing received. It is turned into
            // an IOException, so callers of this Read never see -1.
            int readCount = receiveBuffer.Read(buffer, offset, count, ReadTimeout);
            if (readCount == -1)
            {
                throw new IOException($"Timeout {ReadTimeout} ms. Perhaps, NSDistributedNotification couldn't be received.");
            }
            return readCount;
        }


        #region IDisposable Support
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases only the observer, after which no further messages reach the receive buffer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                token?.Dispose();
                token = null;
            }

            disposed = true;
        }
        #endregion
    }
}
