using AppControl;
using Command = WorkflowCommand.Common.Definition.CommandKind;
using System;
using WorkflowCommand.Common;

namespace WorkflowAppControlService.Plugin
{
    /// <summary>
    /// Plugin for local apps: adds device register, unregister and server-info commands and passes
    /// the rest to the base class.
    /// </summary>
    public class WorkflowAppControlPluginForNamedPipe : WorkflowAppControlPlugin
    {
        protected override Command WorkflowListCommandKind => WorkflowCommand.Common.Definition.CommandKind.ListWorkflowsDevice;

        protected override Command ExecuteButtonWorkflowCommandKind => WorkflowCommand.Common.Definition.CommandKind.ExecuteButtonWorkflowDevice;

        /// <summary>
        /// Device registration event arguments
        /// </summary>
        public class DeviceRegisteredEventArgs : EventArgs
        {
            /// <summary>
            /// Registered device information
            /// </summary>
            public NetworkConnectionInformation DeviceInfo { get; set; }
        }

        /// <summary>
        /// Device registration event
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Registered device information</param>
        public event EventHandler<DeviceRegisteredEventArgs> DeviceRegistered;

        /// <summary>
        /// Device unregistration event arguments
        /// </summary>
        public class DeviceUnregisteredEventArgs : EventArgs
        {
            /// <summary>
            /// Unregistered device information
            /// </summary>
            public NetworkConnectionInformation DeviceInfo { get; set; }
        }

        /// <summary>
        /// Device unregistration event
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Unregistered device information</param>
        public event EventHandler<DeviceUnregisteredEventArgs> DeviceUnregistered;

        /// <summary>
        /// Server information change argument
        /// </summary>
        public class ServerInfoChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Sserver information
            /// </summary>
            public NetworkServerInfo Info { get; set; }
        }

        /// <summary>
        /// Server Information change event
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Server information</param>
        public event EventHandler<ServerInfoChangedEventArgs> ServerInfoChanged;
        #region extend command process
        /// <summary>
        /// Process by command (plugin virtual functions extension)
        /// </summary>
        /// <param name="request">Command requested content</param>
        /// <returns>Command result</returns>
        public override CommandResponse ProcessCommandResponse(CommandRequest request)
        {
            var command = (Command)request.CommandKind;
            switch (command)
            {
                case Command.DeviceServerRegister:
                    var registWiFiDevice = DeserializeFromJson<NetworkConnectionInformation>(request);
                    // Handlers run on this request's thread, so success is returned only after
                    // they finish; a throwing handler ends this call with an exception.
                    DeviceRegistered?.Invoke(this, new DeviceRegisteredEventArgs()
                    {
                        DeviceInfo = registWiFiDevice
                    });
                    return CreateSuccessCommandResponse(request);
                case Command.DeviceServerUnregister:
                    var unregistWiFiDevice = DeserializeFromJson<NetworkConnectionInformation>(request);
                    DeviceUnregistered?.Invoke(this, new DeviceUnregisteredEventArgs()
                    {
                        DeviceInfo = unregistWiFiDevice
                    });
                    return CreateSuccessCommandResponse(request);
                case Command.ServerInfo:
                    var serverInfo = DeserializeFromJson<NetworkServerInfo>(request);
                    ServerInfoChanged?.Invoke(this, new ServerInfoChangedEventArgs()
                    {
                        Info = serverInfo
                    });
                    return CreateSuccessCommandResponse(request);
                default:
                    return base.ProcessCommandResponse(request);
            }
        }

        /// <summary>
        /// Create CommandResponse for success
        /// </summary>
        /// <param name="request">Request information</param>
        /// <returns>CommandResponse to be returned</returns>
        private CommandResponse CreateSuccessCommandResponse(CommandRequest request)
        {
            var response = new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = (byte)CommandStatus.Success,
                Content = null
            };
            return response;
        }
        #endregion

    }
}
