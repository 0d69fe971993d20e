/*
 * Implements the client adaptor over a TCP connection rather than a pipe. The pipe name is mapped
 * to a port through MacTcpPortDefinition, and Connect opens a fresh TcpClient to that port.
 * Connect retries ConnectProcess only when the failure wraps a refused-connection socket error,
 * pausing between attempts, and rethrows anything else. Read and Write go through the
 * NetworkStream obtained on connect, log failures instead of throwing them, and return -1 or do
 * nothing before a connection exists. Timeouts live in fields so every newly created TcpClient
 * starts with them.
 */
using AppControl.Interface;
using AppControl.InterService.Interface;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeClientStreamAdaptor2 : INamedPipeClientStreamAdaptor
    {
        private readonly ILogger logger;
        private readonly int port;
        private TcpClient tcpClient;
        private NetworkStream networkStream;

        /// <summary>
        /// Stored separately so CreateTcpClient can apply it to clients created later; the setter
        /// also pushes it to the current client when one exists.
        /// </summary>
        private int readTimeout;
        public int ReadTimeout
        {
            get => readTimeout;
            set
            {
                readTimeout = value;
                if (tcpClient != null)
                {
                    tcpClient.ReceiveTimeout = value;
                }
            }
        }

        private int writeTimeout;
        public int WriteTimeout
        {
            get => writeTimeout;
            set
            {
                writeTimeout = value;
                if (tcpClient != null)
                {
                    tcpClient.SendTimeout = value;
                }
            }
        }

        /// <summary>
        /// Example: three refusals in a row give attempts one, two and three with two 300 ms
        /// pauses, and the third exception is then rethrown.
        /// </summary>
        private static int MaxRetryCount = 3;
        private static int RetryIntervalMS = 300;

        public NamedPipeClientStreamAdaptor2(string pipeName)
        {
            logger = DIContainer.GetInstance<ILogger>();

            // An unregistered pipe name throws here, so the name must be registered with
            // MacTcpPortDefinition before the adaptor is constructed.
            port = MacTcpPortDefinition.ConvertPipeNameToTcpPort(pipeName);
            // The constructor sets these before any client exists, so they only fill the fields
            // that CreateTcpClient reads below.
            ReadTimeout = 30000;
            WriteTimeout = 30000;

            // The client created here is never connected; ConnectProcess replaces it, but it lets
            // IsConnected return false before Connect is called.
            tcpClient = CreateTcpClient();
        }

        public bool IsConnected => tcpClient.Connected;

        public void Connect(int timeout)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    ConnectProcess(timeout);
                    break;
                }
                catch (Exception ex)
                {
                    DebugLog(ex.ToString());
                    logger.OutputLog(ex.ToString(), nameof(Connect));

                    // SocketExceptionかつConnectionRefusedだったらRetry対象
                    // timeoutだった場合はTimeoutExceptionになっている。
                    if (GetInnerSocketException(ex)?.SocketErrorCode != SocketError.ConnectionRefused)
                    {
                        throw ex;
                    }
                    retryCount++;
                    if (retryCount >= MaxRetryCount)
                    {
                        throw ex;
                    }
                    // Blocks the calling thread for the pause, because Connect is synchronous.
                    Task.Delay(RetryIntervalMS).Wait();
                    DebugLog($"Client will retry Connect: {retryCount}");
                    logger.OutputLog($"Client will retry Connect: {retryCount}", nameof(Connect));
                }
            }
        }

        private void ConnectProcess(int timeout)
        {
            try
            {
                DebugLog($"Client Connect before");
                // Each attempt starts from a new TcpClient and discards the client and stream left
                // by the previous attempt.
                DisposeTcpClientResources();
                tcpClient = CreateTcpClient();
                // Waits at most timeout ms for the connect task. A failed connect surfaces from
                // Wait as an AggregateException, which is why GetInnerSocketException walks the
                // inner exceptions.
                bool isTimeout = !tcpClient.ConnectAsync(new IPAddress(new byte[] { 127, 0, 0, 1 }), port).Wait(timeout);
                if (isTimeout)
                {
                    logger.OutputLog(GetType().FullName + "#Connect timeout." + $" timeout: {timeout}", nameof(ConnectProcess));
                    DisposeTcpClientResources();
                    throw new TimeoutException("Connect timeout.");
                }
                // Covers a task that finished without leaving the socket connected.
                if (!tcpClient.Connected)
                {
                    DisposeTcpClientResources();
                    throw new SocketException(10057);
                }
                // The stream is assigned only after a successful connect, and Read and Write treat
                // its absence as not connected.
                networkStream = tcpClient.GetStream();
                DebugLog($"Client Connect after. IsConnected: {IsConnected}");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                logger.OutputLog(ex.ToString(), nameof(ConnectProcess));
                throw ex;
            }
        }

        private TcpClient CreateTcpClient()
        {
            return new TcpClient()
            {
                ReceiveTimeout = ReadTimeout,
                SendTimeout = WriteTimeout
            };
        }

        /// <summary>
        /// Follows the InnerException chain and returns the first SocketException, or null when
        /// there is none. Connect treats a null result as not retryable.
        /// </summary>
        private SocketException GetInnerSocketException(Exception exception)
        {
            Exception ex = exception;
            while (ex != null)
            {
                if (ex is SocketException)
                {
                    return ex as SocketException;
                }

                ex = ex.InnerException;
            }
            return null;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                DebugLog($"Client Read before");
                // Returns -1 when there is no stream yet and when the read throws. A return of 0
                // comes from NetworkStream itself when the peer has closed the connection.
                var readCount = networkStream?.Read(buffer, offset, count) ?? -1;
                DebugLog($"Client Read after");
                return readCount;
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                logger.OutputLog(ex.ToString(), nameof(Read));
                return -1;
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, and a write before Connect is skipped without
        /// notice.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                DebugLog($"Client Write before");
                networkStream?.Write(buffer, offset, count);
                DebugLog($"Client Write after");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                logger.OutputLog(ex.ToString(), nameof(Write));
            }
        }

        /// <summary>
        /// Closes the stream before the client that owns its socket. The null checks let this run
        /// before any connect and more than once.
        /// </summary>
        private void DisposeTcpClientResources()
        {
            networkStream?.Close();
            networkStream?.Dispose();
            tcpClient?.Close();
            tcpClient?.Dispose();
        }

        private void DebugLog(string str)
        {
        }

        #region IDisposable Support
        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes a second Dispose call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                DisposeTcpClientResources();
            }

            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
