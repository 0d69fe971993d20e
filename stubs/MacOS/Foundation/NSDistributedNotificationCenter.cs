// Stand-in for Foundation.NSDistributedNotificationCenter of the Apple bindings. Each observer
// owns a Unix datagram socket in a folder shared by the processes of this machine; a post sends
// the name and the string object to every socket registered for that name.
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Foundation
{
    public class NSNotificationCenter : NSObject
    {
    }

    public class NSDistributedNotificationCenter : NSNotificationCenter
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "NSDistributedNotificationCenter");

        public static NSDistributedNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

        private class Observer : NSObject
        {
            private readonly Socket socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
            private readonly string path;

            public Observer(string name, Action<NSNotification> handler)
            {
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, Prefix(name) + Guid.NewGuid().ToString("N"));
                socket.ReceiveBufferSize = 1 << 20;
                socket.Bind(new UnixDomainSocketEndPoint(path));
                // Each observer has its own background thread, so the handler runs there, not on
                // the run loop of the registering thread as in Foundation.
                new Thread(() => Receive(handler)) { IsBackground = true }.Start();
            }

            private void Receive(Action<NSNotification> handler)
            {
                var buffer = new byte[1 << 20];
                while (true)
                {
                    int length;
                    try
                    {
                        length = socket.Receive(buffer);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // name, NUL, then the object; a missing NUL means no object.
                    var text = Encoding.UTF8.GetString(buffer, 0, length);
                    var split = text.IndexOf('\0');
                    var name = split < 0 ? text : text.Substring(0, split);
                    var obj = split < 0 ? null : new NSString(text.Substring(split + 1));
                    try
                    {
                        handler(new NSNotification(name, obj));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                socket.Dispose();
                File.Delete(path);
            }
        }

        private static string Prefix(string name)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)), 0, 8) + "-";
        }

        public NSObject AddObserver(NSString name, Action<NSNotification> handler)
        {
            return new Observer(name, handler);
        }

        public void RemoveObserver(NSObject token)
        {
            token?.Dispose();
        }

        /// <summary>
        /// userInfo and deliverImmediately are ignored, and the object travels only as a string.
        /// </summary>
        public void PostNotificationName(string name, string anObject, NSDictionary userInfo, bool deliverImmediately)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            var data = Encoding.UTF8.GetBytes(anObject == null ? name : name + "\0" + anObject);
            using (var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified))
            {
                socket.SendBufferSize = 1 << 20;
                foreach (var path in Directory.GetFiles(folder, Prefix(name) + "*"))
                {
                    try
                    {
                        socket.SendTo(data, new UnixDomainSocketEndPoint(path));
                    }
                    catch (SocketException)
                    {
                        // The observer's process has ended without removing its socket.
                        File.Delete(path);
                    }
                }
            }
        }
    }
}
