/*
 * Runs a background thread that accepts pipe connections one at a time and passes each one to a
 * CommandDispatcher built from the registered services. StartServer starts the thread once.
 * StopServer clears the running flag, then keeps connecting to its own pipe until the thread wakes
 * from its wait for a client, sees the flag and ends.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using AppControl.InterService.Interface;
using AppControl.Service;

namespace AppControl.InterService
{
    /// <summary>
    /// Serves the connections of one pipe one after another; the pipe comes from the registered
    /// INamedPipeServerStreamFactory.
    /// </summary>
    public class AppControlNamedPipeServer : CommandServiceServer
    {
        private readonly string pipeName;

        private Thread _thread;

        /// <summary>
        /// The listener thread checks this on every loop and after each accepted connection; only
        /// StopServer clears it.
        /// </summary>
        private bool _threadStarted;

        public AppControlNamedPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public override void StartServer()
        {
            if (_thread == null)
            {
                _threadStarted = true;
                _thread = new Thread(ListenClient);
                _thread.Start();
            }
        }

        public override void StopServer()
        {
            if (_thread != null)
            {
                // A connection of our own ends a pending wait for a client.
                _threadStarted = false;
                // While the thread is still alive, Wake connects again every 100 ms, in case an
                // earlier attempt came before the listener was waiting.
                while (!_thread.Join(100))
                {
                    Wake();
                }
                _thread = null;
            }
        }

        private void Wake()
        {
            try
            {
                using (var client = DIContainer.GetInstance<INamedPipeClientStreamFactory>().CreateClient(".", pipeName, PipeDirection.InOut, PipeOptions.None))
                {
                    // Failures are ignored because the listener may already have ended; the Join
                    // loop retries.
                    client.Connect(1000);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ListenClient()
        {
            var factory = DIContainer.GetInstance<INamedPipeServerStreamFactory>();
            while (_threadStarted)
            {
                try
                {
                    // A new server stream with one instance is made for each connection, so only
                    // one client is served at a time.
                    var adaptor = factory.CreateServer(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    using (var socket = new PipeStreamSocket(adaptor))
                    {
                        adaptor.WaitForConnection(CancellationToken.None).Wait();
                        // A connection that arrives after StopServer, such as Wake's, is dropped
                        // without being dispatched.
                        if (!_threadStarted)
                        {
                            break;
                        }
                        if (!adaptor.IsConnected)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        using (var dispatcher = new CommandDispatcher(_dictServices))
                        {
                            dispatcher.ProcessCommandSocket(socket);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop goes on, so one failed connection does not
                    // stop the server.
                    logger.OutputLog(ex.Message, nameof(ListenClient));
                }
            }
        }
    }
}
