/*
 * Registers the service's implementations in DIContainer and maps its three pipe names to Mac TCP
 * ports. MainClass calls it once, before the service starts.
 */
using AppControl;
using AppControl.Interface;
using AppControl.Mac;
using AppControl.Extension;
using AppControl.Extension.Interface;
using AppControl.Extension.Mac.Impl;
using USBAppControlService;
using USBAppControlService.Interface;
using USBAppControlService.Mac.Impl;
using WorkflowCommand.Common;

namespace USBAppControlService
{
	internal static class SetUp
	{
		internal static void DoSetUp ()
		{
			// ILogger
			DIContainer.RegisterInstance<ILogger>(new global::USBAppControlService.Mac.Impl.Logger());

			// AppControl
			AppControl.Mac.SetUp.DoSetUp();
			
            // USBConnectionInfoManager and USBDeviceManager resolve ILogger in their constructors,
            // so the logger is registered above before these types.
            DIContainer.Register<IUSBCommandSocketFactory, USBCommandSocketFactory>();
			DIContainer.Register<IUSBWorkflowSocket, USBWorkflowSocket>();
            DIContainer.Register<IUSBConnectionInfoManager, USBConnectionInfoManager>();
            DIContainer.Register<IUSBDeviceManager, USBDeviceManager>();

			// Each pipe name from Definition is paired with its Mac TCP port in
			// MacTcpPortDefinition.
			MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.WorkflowPipeName, Definition.WorkflowPipeTcpPortForMac);
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.AppControlPipeName, Definition.AppControlPipeTcpPortForMac);
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.USBControlPipeName, Definition.USBControlPipeTcpPortForMac);
		}
	}
}
