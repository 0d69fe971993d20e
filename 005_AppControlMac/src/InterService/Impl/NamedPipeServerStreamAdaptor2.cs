/*
 * Implements the server adaptor over TCP. The pipe name is mapped to a port, and a listener on
 * that port accepts a single client. WaitForConnection starts the listener, accepts one client,
 * stops listening, applies the stored timeouts and keeps the client's stream for Read and Write.
 * Failures while waiting are logged rather than thrown, so the returned task can complete without
 * a connection, and callers have to check IsConnected. Until a client is accepted, Read returns -1
 * and Write does nothing.
 */
using AppControl.Interface;
using AppControl.InterService.Interface;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeServerStreamAdaptor2 : INamedPipeServerStreamAdaptor
    {
        private readonly ILogger logger;
        private readonly TcpListener tcpListener;
        private TcpClient acceptedTcpClient;
        private NetworkStream acceptedNetworkStream;

        /// <summary>
        /// Kept in a field because no accepted client exists when the constructor sets it;
        /// WaitForConnection copies it onto the client.
        /// </summary>
        private int readTimeout;
        public int ReadTimeout
        {
            get => readTimeout;
            set
            {
                readTimeout = value;
                if (acceptedTcpClient != null)
                {
                    acceptedTcpClient.ReceiveTimeout = value;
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
                if (acceptedTcpClient != null)
                {
                    acceptedTcpClient.SendTimeout = value;
                }
            }
        }

        public NamedPipeServerStreamAdaptor2(string pipeName)
        {
            logger = DIContainer.GetInstance<ILogger>();
            // An unregistered pipe name throws from the port lookup. The listener is not started
            // until WaitForConnection runs.
            tcpListener = new TcpListener(new IPAddress(new byte[] { 127, 0, 0, 1 }), MacTcpPortDefinition.ConvertPipeNameToTcpPort(pipeName));
            ReadTimeout = 30000;
            WriteTimeout = 30000;
        }

        public bool IsConnected => acceptedTcpClient?.Connected ?? false;

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                DebugLog($"Server Read before");
                // -1 means either that no client has been accepted or that the read failed. A
                // return of 0 comes from the stream when the peer has closed.
                var readCount = acceptedNetworkStream?.Read(buffer, offset, count) ?? -1;
                DebugLog($"Server Read after");
                return readCount;
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                logger.OutputLog(ex.ToString(), nameof(Read));
                return -1;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                DebugLog($"Server Write before");
                acceptedNetworkStream?.Write(buffer, offset, count);
                DebugLog($"Server Write after");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                logger.OutputLog(ex.ToString(), nameof(Write));
            }
        }

        public async Task WaitForConnection(CancellationToken cancellationToken)
        {
            // Runs on the thread pool. If the token is already cancelled, Task.Run returns a
            // cancelled task without running the body.
            await Task.Run(async () =>
            {
                try
                {
                    DebugLog($"Server WaitForConnection before");
                    tcpListener.Start();
                    // Cancellation during the accept throws inside the body, and the catch below
                    // logs it. The outer task then completes normally with IsConnected still
                    // false.
                    acceptedTcpClient = await tcpListener.AcceptTcpClientAsync(cancellationToken);
                    // One connection per adaptor: a later client is refused (and retries) rather
                    // than left in the backlog of a listener that will not accept it.
                    tcpListener.Stop();
                    // Timeouts are applied here because values set earlier had no client to reach.
                    acceptedTcpClient.ReceiveTimeout = ReadTimeout;
                    acceptedTcpClient.SendTimeout = WriteTimeout;
                    acceptedNetworkStream = acceptedTcpClient.GetStream();
                    DebugLog($"Server WaitForConnection after");
                }
                catch (Exception ex)
                {
                    logger.OutputLog(ex.ToString(), nameof(WaitForConnection));
                }

            }, cancellationToken);
        }

        private void DebugLog(string str)
        {
        }

        #region IDisposable Support
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                // Stop is permitted on a listener that was never started or is already stopped, so
                // Dispose works both before and after WaitForConnection.
                tcpListener.Stop();
                acceptedNetworkStream?.Close();
                acceptedNetworkStream?.Dispose();
                acceptedTcpClient?.Close();
                acceptedTcpClient?.Dispose();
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
