using System;
using System.Net.Sockets;
using System.Net;
using AppControl.Interface;
using WorkflowCommand.Common;
using WorkflowAppControlService.Mac;
using WorkflowAppControlService;
using WorkflowAppControlService.Mac.Impl;

namespace WorkflowAppControlService.Mac
{
    /// <summary>
    /// Owns the TCP controller that receives workflow data on a free port.
    /// </summary>
    public class WorkflowAppControlService
    {
        // Logger
        private readonly ILogger logger;

        // Whether network deverice controller is available
        private bool _serviceProcessing;

        // The network device controller this object controls
        private NetworkDeviceController _controller;

        // The port number
        private int _serverPort = Definition.WorkflowServicePort;

        public WorkflowAppControlService()
        {
            logger = AppControl.DIContainer.GetInstance<ILogger>();
        }

        /// <summary>
        /// Start service
        /// </summary>
        public void Start()
        {
            try
            {
                StartServer();
            }
            catch (Exception ex)
            {
                logger.OutputLog(ex.Message, nameof(Start));
                // The exception is logged and rethrown, so the service task faults.
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                StopServer();
            }
            catch (Exception ex)
            {
                // Stop only logs errors and never throws.
                logger.OutputLog(ex.Message, nameof(Stop));
            }
        }

        /// <summary>
        /// Start the TCP server to receive data from workflow in MacOS
        /// </summary>
        private void StartServer()
        {
            // Start is idempotent; a second call changes nothing while running.
            if (!_serviceProcessing)
            {
                if (_controller == null)
                {
                    // The default port is only a starting point; the port actually used is stored
                    // for later restarts.
                    _serverPort = SearchUnusedPort(_serverPort);
                    _controller = new NetworkDeviceController(_serverPort);
                    _controller.StartController();
                }

                // Service available
                _serviceProcessing = true;
            }
        }

        /// <summary>
        /// Stop the TCP server
        /// </summary>
        private void StopServer()
        {
            if (_serviceProcessing)
            {
                if (_controller != null)
                {
                    _controller.StopController();
                    // Clearing the controller makes the next Start search for a port and build a
                    // new controller.
                    _controller = null;
                }
                _serviceProcessing = false;
            }
        }
        
        /// <summary>
        /// Search for a port that has not been used.
        /// If you find an unused port, start searching from here, otherwise start searching from the front
        /// </summary>
        private int SearchUnusedPort(int startPort)
        {
            // Searches upward to 65535, then downward from startPort-1 to 1; starting at 50000
            // with all higher ports busy, 49999 is tried next.
            for (int port = startPort; port < 65536; port++)
            {
                if (IsAvailablePort(port))
                {
                    return port;
                }
            }

            for (int port = startPort - 1; 0 < port; port--)
            {
                if (IsAvailablePort(port))
                {
                    return port;
                }
            }

            throw new Exception("It can't be...");
        }

        /// <summary>
        /// Determine if the port can exist
        /// </summary>
        private bool IsAvailablePort(int port)
        {
            // A successful bind counts as free; the socket is released before the controller binds
            // the port.
            using (var cSocket = new Socket(SocketType.Stream, ProtocolType.IP))
            {
                try
                {   
                    // Try to bind the port
                    cSocket.Bind(new IPEndPoint(IPAddress.Any, port));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    try
                    {
                        // Cleanup errors are ignored so they cannot change the result.
                        cSocket.Disconnect(true);
                        cSocket.Dispose();
                    }
                    catch (Exception)
                    {
                        // Nothing
                    }
                }
            }
        }
    }
}
