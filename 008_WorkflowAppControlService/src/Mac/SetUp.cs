/*
 * Wires the Mac service: runs the shared AppControl setup, registers its implementations in
 * AppControl.DIContainer, and maps three pipe names to Mac TCP ports. MainClass calls this once,
 * before the service task starts.
 */
using WorkflowAppControlService.Mac.Impl;
using WorkflowAppControlService.Impl;
using WorkflowCommand.Common;
using AppControl.Mac;
using WorkflowAppControlService.Interface;
using AppControl.Interface;
using WorkflowAppControlService.Mac.Notification;

namespace WorkflowAppControlService.Mac
{
    public static class SetUp
    {
        public static void DoSetUp()
        {
            AppControl.Mac.SetUp.DoSetUp();

            // One AppNotificationManager is shared by the store and the launcher so that both
            // react to the same notifications; the store subscribes first because it is built
            // first.
            var appNotificationManager = new AppNotificationManager();
            var pushScanAppInfoStore = new PushScanAppInfoStore(appNotificationManager);
            AppControl.DIContainer.RegisterInstance<IAppLauncher>(new AppLauncher(appNotificationManager, pushScanAppInfoStore));
            AppControl.DIContainer.RegisterInstance<IConnectionInfoManager>(new ConnectionInfoManager());
            // Registered by type rather than as an instance, so ServerInfoSetter's constructor,
            // which resolves ILogger, runs only when it is resolved, after the logger is
            // registered below.
            AppControl.DIContainer.Register<IServerInfoSetter, ServerInfoSetter>();
            AppControl.DIContainer.RegisterInstance<ILogger>(new Impl.Logger());

            // Each pipe name is paired with its Mac TCP port from Definition.
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.WorkflowPipeName, Definition.WorkflowPipeTcpPortForMac);
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.AppControlPipeName, Definition.AppControlPipeTcpPortForMac);
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.USBControlPipeName, Definition.USBControlPipeTcpPortForMac);
        }
    }
}
