namespace WorkflowCommand.Common
{
    /// <summary>
    /// Names, ports, plugin numbers and command kinds shared by the agents and their clients.
    /// </summary>
    public static class Definition
    {
        /// <summary>
        /// Command kind byte of a request.
        /// </summary>
        public enum CommandKind : byte
        {
            ExecuteWorkflow = 0x01,
            ListWorkflows = 0x02,
            GetWorkflowDetail = 0x03,
            ExecuteButtonWorkflow = 0x04,
            ListWorkflowsDevice = 0x11,
            ExecuteButtonWorkflowDevice = 0x14,
            ListWorkflowsServer = 0x21,
            ExecuteButtonWorkflowServer = 0x24,
            DeviceRegistration = 0x41,
            DeviceUnregistration = 0x42,
            DeviceServerRegister = 0x51,
            DeviceServerUnregister = 0x52,
            ServerInfo = 0x53,
        }

        /// <summary> Pipe served by the workflow app </summary>
        public const string WorkflowPipeName = "WorkflowPipe";
        /// <summary> Pipe served by the workflow agent </summary>
        public const string AppControlPipeName = "AppControlPipe";
        /// <summary> Pipe served by the USB agent </summary>
        public const string USBControlPipeName = "USBControlPipe";

        /// <summary> Server name of the pipes (this computer) </summary>
        public const string WorkflowPipeServiceName = ".";
        public const string AppControlPipeServiceName = ".";

        /// <summary> Loopback TCP port that carries each pipe on Mac </summary>
        public const int WorkflowPipeTcpPortForMac = 54956;
        public const int AppControlPipeTcpPortForMac = 54957;
        public const int USBControlPipeTcpPortForMac = 54958;

        /// <summary> Pipe connection timeouts (milliseconds) </summary>
        public const int AppControlPipeTimeout = 5000;
        public const int WorkflowPipeTimeout = 10000;

        /// <summary> First TCP port tried for the network device server </summary>
        public const int WorkflowServicePort = 54925;

        /// <summary> Polling duration sent to devices (seconds) </summary>
        public const int WorkflowPollingTime = 60;

        /// <summary> Interval between two sends of the server information (seconds) </summary>
        public const int WorkflowPollingIntervalTime = 30;

        /// <summary> Plugin (Category) numbers </summary>
        public const byte USBControlServicePluginNumber = 1;
        public const byte DeviceServicePluginNumber = 2;
        public const byte WorkflowServicePluginNumber = 3;
    }
}
