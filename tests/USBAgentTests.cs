/*
 * Tests the USB agent: single-instance start, device registration over the control pipe, attach
 * and detach of simulated devices, and forwarding of workflow frames from a device to the
 * app-control pipe. The other tests run the agent's SetUp through TestSetUp.Agent, start a
 * USBDeviceController and stop it in finally. Devices are simulated with DeviceFolder, and the
 * agent reports through files in a device's folder: workflow.status, and workflow.from-host in
 * answer to workflow.from-device written by the test.
 */
using System;
using System.IO;
using System.Linq;
using AppControl;
using AppControl.InterService;
using AppControl.Service;
using USBAppControlService;
using USBAppControlService.Mac.Impl;
using WorkflowCommand.Common;
using Xunit;

namespace Tests
{
    public class USBAgentTests
    {
        /// <summary>
        /// Matches the vendor, product and serial used for simulated device a.
        /// </summary>
        private static readonly USBConnectionInformation DeviceA = new USBConnectionInformation { ID = "dev-a", VendorID = 0x1234, ProductID = 0x0101, SerialNumber = "SER-A" };

        private static AppControlNamedPipeClient ControlClient()
        {
            return new AppControlNamedPipeClient(Definition.USBControlServicePluginNumber, Definition.USBControlPipeName, Definition.AppControlPipeServiceName, 5000);
        }

        /// <summary>
        /// The command kind becomes the command byte, and device is the request body.
        /// </summary>
        private static CommandResult Send<T>(Definition.CommandKind kind, T device)
        {
            return ControlClient().ProcessCommandRequest((byte)kind, device);
        }

        [Fact]
        public void SecondInstanceExitsAndFirstKeepsRunning()
        {
            // The first counts as ready once the system lists a running application with its
            // process id under the service's bundle identifier.
            TestSetUp.AssertSecondInstanceExits(TestSetUp.Program("006_USBAppControlService", "USBAppControlService.dll"),
                (first) => AppKit.NSRunningApplication.GetRunningApplications("com.norvirex.USBAppControlService").Any((a) => a.ProcessIdentifier == first.Id));
        }

        [Fact]
        public void RegistrationsOverControlPipeAreStored()
        {
            TestSetUp.Agent(SetUp.DoSetUp);
            var controller = new USBDeviceController();
            controller.StartContoller();
            try
            {
                var deviceB = new USBConnectionInformation { ID = "dev-b", VendorID = 0x5678, ProductID = 0x0202, SerialNumber = "SER-B" };
                Assert.Equal(CommandStatus.Success, Send(Definition.CommandKind.DeviceRegistration, DeviceA).Status);
                Assert.Equal(CommandStatus.Success, Send(Definition.CommandKind.DeviceRegistration, deviceB).Status);
                // Registering dev-a twice and then unregistering dev-b must leave one stored
                // entry, dev-a.
                Assert.Equal(CommandStatus.Success, Send(Definition.CommandKind.DeviceRegistration, DeviceA).Status);
                Assert.Equal(CommandStatus.Success, Send(Definition.CommandKind.DeviceUnregistration, deviceB).Status);

                // A string is not device information, so the agent answers with status 0xc1 and an
                // error message.
                var invalid = Send(Definition.CommandKind.DeviceRegistration, "not a device");
                Assert.Equal((CommandStatus)0xc1, invalid.Status);
                Assert.False(string.IsNullOrEmpty(invalid.ErrorMessage));

                var stored = new USBConnectionInfoManager().LoadConnectionInformation();
                Assert.Equal("dev-a", stored.Single().ID);
                Assert.Equal("SER-A", stored.Single().SerialNumber);
            }
            finally
            {
                controller.StopController();
            }
        }

        [Fact]
        public void AttachedDeviceGetsServerUntilDetachedOrUnregistered()
        {
            var logger = TestSetUp.Agent(SetUp.DoSetUp);
            using (var devices = new DeviceFolder())
            {
                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                var plist = File.ReadAllText(Path.Combine(folder, "device.plist"));
                var status = Path.Combine(folder, "workflow.status");
                new USBConnectionInfoManager().AddConnectionInformation(DeviceA);
                var controller = new USBDeviceController();
                controller.StartContoller();
                try
                {
                    // Waits until the agent has reported the registered, attached device as
                    // working.
                    TestSetUp.WaitFor(() => File.Exists(status) && File.ReadAllText(status) == "Working");

                    // Deleting device.plist detaches the simulated device, which the agent logs as
                    // Stop Server.
                    File.Delete(Path.Combine(folder, "device.plist"));
                    TestSetUp.WaitFor(() => logger.Has("Stop Server"));

                    // The old status file is removed first, so the next wait sees a status written
                    // after reattaching rather than the stale one.
                    File.Delete(status);
                    File.WriteAllText(Path.Combine(folder, "device.plist"), plist);
                    TestSetUp.WaitFor(() => File.Exists(status) && File.ReadAllText(status) == "Working");
                    // Unregistering a still-attached device moves its status to None.
                    Send(Definition.CommandKind.DeviceUnregistration, DeviceA);
                    TestSetUp.WaitFor(() => File.ReadAllText(status) == "None");
                }
                finally
                {
                    controller.StopController();
                }
            }
        }

        [Fact]
        public void WorkflowRequestIsForwardedToAppControlPipe()
        {
            TestSetUp.Agent(SetUp.DoSetUp);
            using (var devices = new DeviceFolder())
            {
                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                var folderB = devices.Add("b", 0x1234, 0x0101, "SER-B");
                var fromHost = Path.Combine(folder, "workflow.from-host");
                var fromHostB = Path.Combine(folderB, "workflow.from-host");
                var content = CommonCommand.ConvertStringToByteArray("{\"id\":\"wf-4\"}", CodePage.UTF8);
                // Same frame layout as the network server test: plugin number, kind 3, two header
                // bytes, big-endian length, then the JSON body.
                var request = new byte[] { Definition.DeviceServicePluginNumber, 3, 0xfd, 0xe9, 0, 0, 0, (byte)content.Length }.Concat(content).ToArray();
                var agentPipe = new AppControlNamedPipeServer(Definition.AppControlPipeName);
                agentPipe.RegisterServicePlugin(Definition.DeviceServicePluginNumber, new AppControlTests.DetailPlugin());
                agentPipe.StartServer();
                new USBConnectionInfoManager().AddConnectionInformation(DeviceA);
                // A second unit of the same model, told apart only by its serial.
                new USBConnectionInfoManager().AddConnectionInformation(new USBConnectionInformation { ID = "dev-b", VendorID = 0x1234, ProductID = 0x0101, SerialNumber = "SER-B" });
                var controller = new USBDeviceController();
                controller.StartContoller();
                try
                {
                    // The reply for b must appear in b's own folder, so devices sharing vendor and
                    // product are kept apart by serial.
                    File.WriteAllBytes(Path.Combine(folderB, "workflow.from-device"), request);
                    TestSetUp.WaitFor(() => File.Exists(fromHostB));
                    Assert.Contains("detail of wf-4", CommonCommand.ConvertByteArrayToString(File.ReadAllBytes(fromHostB), CodePage.UTF8));
                    Assert.Equal("Working", File.ReadAllText(Path.Combine(folderB, "workflow.status")));
                    File.WriteAllBytes(Path.Combine(folder, "workflow.from-device"), request);
                    TestSetUp.WaitFor(() => File.Exists(fromHost));
                    Assert.Contains("detail of wf-4", CommonCommand.ConvertByteArrayToString(File.ReadAllBytes(fromHost), CodePage.UTF8));

                    // With the app-control pipe stopped the agent still answers: a 7-byte frame
                    // with status 0xc1 and zero length, which the length check waits for before
                    // comparing.
                    agentPipe.StopServer();
                    File.Delete(fromHost);
                    File.WriteAllBytes(Path.Combine(folder, "workflow.from-device"), request);
                    TestSetUp.WaitFor(() => File.Exists(fromHost) && File.ReadAllBytes(fromHost).Length == 7);
                    Assert.Equal(new byte[] { Definition.DeviceServicePluginNumber, 3, 0xc1, 0, 0, 0, 0 }, File.ReadAllBytes(fromHost));
                }
                finally
                {
                    agentPipe.StopServer();
                    controller.StopController();
                }
            }
        }
    }
}
