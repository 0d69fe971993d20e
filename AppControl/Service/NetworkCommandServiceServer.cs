/*
 * Runs a TCP command server on all local addresses. StartServer opens the listener and starts a
 * background thread that accepts one connection at a time. For each connection, that thread sets
 * 30-second timeouts, lets a CommandDispatcher serve a single request, and then closes the
 * connection. StopServer clears the run flag, stops the listener and joins the thread. Failures
 * are logged, and the loop keeps accepting until it is stopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppControl.Extension.Service;

namespace AppControl.Service
{
    /// <summary>
    /// Listens on a TCP port for network devices and serves one connection after another.
    /// </summary>
    public class NetworkCommandServiceServer : CommandServiceServer
    {
        /// <summary>
        /// Milliseconds for both read and write, that is, 30 seconds per blocking call.
        /// </summary>
        private static readonly int READ_WRITE_TIMEOUT = 30000;

        private readonly TcpListener _listener;

        private Thread _thread;

        private bool _threadStarted;

        public NetworkCommandServiceServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
        }

        public override void StartServer()
        {
            // The thread field marks a running server, so a second StartServer does nothing.
            if (_thread == null)
            {
                _listener.Start();
                // Set before the thread starts, so the loop in ListenClient runs from its first
                // check.
                _threadStarted = true;
                _thread = new Thread(ListenClient);
                _thread.Start();
            }
        }

        public override void StopServer()
        {
            if (_thread != null)
            {
                // Stopping the listener ends a pending accept.
                _threadStarted = false;
                _listener.Stop();
                // Blocks until a request being served completes or its reads or writes time out.
                _thread.Join();
                _thread = null;
            }
        }

        private void ListenClient()
        {
            // After Stop, the pending accept throws. The exception is caught and logged, and then
            // this check ends the loop.
            while (_threadStarted)
            {
                try
                {
                    // The using blocks dispose of the dispatcher, then the socket stream, then the
                    // client, which closes the connection after one request.
                    using (var client = _listener.AcceptTcpClient())
                    using (var socket = new NetworkStreamSocket(client.GetStream()))
                    using (var dispatcher = new CommandDispatcher(_dictServices))
                    {
                        // Any direction other than Send or Receive sets both timeouts.
                        socket.SetTimeout(READ_WRITE_TIMEOUT, ConnectionDirection.COBOTH);
                        dispatcher.ProcessCommandSocket(socket);
                    }
                }
                catch (Exception ex)
                {
                    // A failed request or a dropped client only logs the message; the loop then
                    // waits for the next client.
                    logger.OutputLog(ex.Message, nameof(ListenClient));
                }
            }
        }

        /// <summary>
        /// Applies the same timeout rule as PipeStreamSocket over a NetworkStream. Dispose closes
        /// only the stream, and the outer using closes the client.
        /// </summary>
        private class NetworkStreamSocket : ICommandSocket, IDisposable
        {
            private readonly NetworkStream stream;

            public NetworkStreamSocket(NetworkStream stream)
            {
                this.stream = stream;
            }

            public void SetTimeout(int milisec, ConnectionDirection connectionDirection)
            {
                if (connectionDirection != ConnectionDirection.Send)
                {
                    stream.ReadTimeout = milisec;
                }
                if (connectionDirection != ConnectionDirection.Receive)
                {
                    stream.WriteTimeout = milisec;
                }
            }

            public int Receive(byte[] buffer, int offset, int count)
            {
                return stream.Read(buffer, offset, count);
            }

            public int Send(byte[] buffer, int offset, int count)
            {
                stream.Write(buffer, offset, count);
                return count;
            }

            public void Dispose()
            {
                stream.Dispose();
            }
        }
    }
}
