using AppControl.Interface;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WorkflowAppControlService
{
    /// <summary>
    /// Wakeup target address receiving server
    /// </summary>
    public class WakeupReceiveServer
    {
        /// <summary>
        /// Wakeup packet info
        /// </summary>
        public class WakeupInfomation
        {
            /// <summary>
            /// Target device MAC address
            /// </summary>
            public string MACAddress { get; set; }

            /// <summary>
            /// Target device IP address
            /// </summary>
            public string IPAddress { get; set; }
        }

        /// <summary>
        /// WakeupInformationReceived Received Event
        /// </summary>
        public class WakeupInformationReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Received packet
            /// </summary>
            public WakeupInfomation WakeupInfo { get; set; }
        }

        /// <summary>
        ///  Received packet event handler
        /// </summary>
        public event EventHandler<WakeupInformationReceivedEventArgs> WakeupInformationReceived;

        /// <summary>
        /// Default listen target port
        /// </summary>
        private static readonly int PORT = 54955;

        /// <summary>
        /// Interval between checking whether server will continue (milliseconds)
        /// </summary>
        private static readonly int SERVER_WAIT_TIME = 100;

        /// <summary>
        /// Log output system
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Packet reception management
        /// </summary>
        UdpClient _listener;

        /// <summary>
        /// Receive thread
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Start server or not
        /// </summary>
        private bool _threadStarted;

        /// <summary>
        /// Construction
        /// </summary>
        public WakeupReceiveServer()
        {
            // Binds the port at construction, so building a second instance while one exists
            // throws; StartServer binds it again after a StopServer.
            _listener = new UdpClient(PORT);
            logger = AppControl.DIContainer.GetInstance<ILogger>();
        }

        /// <summary>
        /// Start server
        /// </summary>
        public void StartServer()
        {
            if (_thread == null)
            {
                _listener ??= new UdpClient(PORT);
                _threadStarted = true;
                _thread = new Thread(new ParameterizedThreadStart(ListenClient));
                _thread.Start();
                logger.OutputLog("Start Broadcast Receiver Server...", nameof(StartServer));
            }
        }

        /// <summary>
        /// Stop server
        /// </summary>
        public void StopServer()
        {
            if (_thread != null)
            {
                _threadStarted = false;
                try
                {
                    // Disposing the socket stops a blocking Receive so the thread can end; without
                    // it Join could wait forever.
                    _listener.Dispose();
                    _thread.Join();
                }
                finally
                {
                    _listener = null;
                    _thread = null;
                    logger.OutputLog("Stop Broadcast Receiver Server", nameof(StopServer));
                }
            }
        }

        /// <summary>
        /// Method to check whether a packet was received
        /// </summary>
        /// <param name="state">Thread start parameter</param>
        private void ListenClient(object state)
        {
            try
            {
                while (_threadStarted)
                {
                    try
                    {
                        IPEndPoint remoteEP = null;
                        // Blocks until a datagram arrives; remoteEP gives the sender, whose
                        // address becomes the device IP.
                        byte[] bytes = _listener.Receive(ref remoteEP);
                        if (bytes != null)
                        {
                            int length = bytes.Length;
                            if (length > 2)
                            {
                                // Packet layout: byte 0 is 0x02, then a 16-bit length in machine
                                // byte order, then data of at least that length.
                                if (bytes[0] != 0x02) continue;
                                int dataLength = BitConverter.ToInt16(bytes, 1);
                                if (length < dataLength + 3) continue;
                                // Looks for the 3-byte marker with two bytes left to read it; the
                                // 6 MAC bytes must follow it.
                                for (int i = 3; i < length - 2; i++)
                                {
                                    if (bytes[i] == 0x57 && bytes[i+1] == 0x46 && bytes[i+2] == 0x3D)
                                    {
                                        var index = i + 3;
                                        if(length - index >= 6)
                                        {
                                            var info = new WakeupInfomation();
                                            info.MACAddress = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", bytes[index],
                                                    bytes[index + 1],
                                                    bytes[index + 2],
                                                    bytes[index + 3],
                                                    bytes[index + 4],
                                                    bytes[index + 5]);
                                            info.IPAddress = remoteEP.Address.ToString();
                                            logger.OutputLog("Received Target MACAddress : " + info.MACAddress, nameof(ListenClient));
                                            logger.OutputLog("Received Target IPAddress : " + info.IPAddress, nameof(ListenClient));
                                            WakeupInformationReceived?.Invoke(this, new WakeupInformationReceivedEventArgs()
                                            {
                                                WakeupInfo = info
                                            });
                                            // Only the first marker in a packet is reported.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch(SocketException sockEx)
                    {
                        // Timeouts are ignored; any other socket error, including the one raised
                        // by Dispose at stop, ends the loop through the outer catch.
                        if (sockEx.SocketErrorCode != SocketError.TimedOut) throw sockEx;
                    }
                    Thread.Sleep(SERVER_WAIT_TIME);
                }
            }
            catch (Exception ex)
            {
                logger.OutputLog(ex.Message, nameof(ListenClient));
            }
        }
    }
}
