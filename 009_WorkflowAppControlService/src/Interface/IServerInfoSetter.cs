using WorkflowCommand.Common;

namespace WorkflowAppControlService.Interface
{
    /// <summary>
    /// Sends this computer's server information to one device.
    /// </summary>
    public interface IServerInfoSetter
    {
        /// <summary>
        /// Set server info to device
        /// </summary>
        /// <param name="connectionInfo">device connection info</param>
        /// <param name="serverInfo">server info</param>
        bool SetServerInformation(NetworkConnectionInformation connectionInfo, ServerInfo serverInfo);
    }
}
