using System.Net;
using System.Net.NetworkInformation;
using WorkflowCommand.Common;
using AppControl.Interface;

namespace WorkflowAppControlService
{
    /// <summary>
    /// Connection details sent to each device; the copy constructor lets each device get its own IP
    /// address.
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// IP address
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// PortNumber
        /// </summary>
        public int PortNumber { get; set; } = Definition.WorkflowServicePort;

        /// <summary>
        /// Duration
        /// </summary>
        public int Duration { get; set; } = Definition.WorkflowPollingTime;

        /// <summary>
        /// Keeps the default port and polling time set on the properties.
        /// </summary>
        public ServerInfo()
        {
        }

        public ServerInfo(ServerInfo serverInfo)
        {
            IPAddress = serverInfo.IPAddress;
            PortNumber = serverInfo.PortNumber;
            Duration = serverInfo.Duration;
        }

        /// <summary>
        /// Is the port in use?
        /// </summary>
        /// <param name="port">Port Number</param>
        /// <returns>True if port has been opened of true;otherwise, false</returns>
        public static bool IsPortInUse(int port)
        {
            // Despite the name, this is true when the port is in use, that is when some active TCP
            // listener has that port.
            bool isAvailable = false;
            IPEndPoint[] endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in endPoints)
            {
                if (endPoint.Port == port)
                {
                    isAvailable = true;
                }
            }
            return isAvailable;
        }

    }
}
