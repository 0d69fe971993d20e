/*
 * Runs the workflow agent service and its parts against local fakes: commands reach it over a
 * named pipe with Send and over its TCP command port with DeviceCommand. Fake PrinterDevice
 * instances on loopback addresses record the server information written to them, and distributed
 * notifications feed the push scan app store. Tests cover single-instance start and port choice,
 * registering and unregistering network devices, choosing between the Phoenix and SNMP paths,
 * wake-up packets over UDP, relaying device commands to a stub workflow app, and keeping app
 * notifications across restarts. Most tests call TestSetUp.Agent first, and each test that starts
 * a NetworkDeviceController stops it in finally so its ports are free for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AppControl;
using AppControl.InterService;
using AppControl.Service;
using Foundation;
using Printer;
using WorkflowAppControlService;
using WorkflowAppControlService.Impl;
using WorkflowAppControlService.Mac.Impl;
using WorkflowAppControlService.Mac.Notification;
using WorkflowCommand.Common;
using Xunit;
using Command = WorkflowCommand.Common.Definition.CommandKind;

namespace Tests
{
    public class WorkflowAgentTests
    {
        /// <summary>
        /// Sends one command over the named pipe, addressed to the device service plugin, and
        /// returns the result as is.
        /// </summary>
        private static CommandResult Send<T>(Command kind, T content)
        {
            var client = new AppControlNamedPipeClient(Definition.DeviceServicePluginNumber, Definition.AppControlPipeName, Definition.AppControlPipeServiceName, 5000);
            return client.ProcessCommandRequest((byte)kind, content);
        }

        /// <summary>
        /// Sends one frame to the network command server and returns the reply's status and text.
        /// </summary>
        private static (byte Status, string Content) DeviceCommand(int port, Command kind, string json)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                var content = CommonCommand.ConvertStringToByteArray(json, CodePage.UTF8);
                // Request frame: plugin number, command kind, two fixed bytes, the body length as
                // four big-endian bytes, then the body; "{}" is sent with the length bytes 0, 0,
                // 0, 2.
                stream.Write(new byte[] { Definition.DeviceServicePluginNumber, (byte)kind, 0xfd, 0xe9 }.Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(content.Length))).Concat(content).ToArray());
                // Reply header: plugin, command, status at index 2 and the big-endian length in
                // indexes 3 to 6.
                var header = new byte[7];
                // ReadExactly keeps reading until the buffer is full and throws
                // EndOfStreamException if the server closes first.
                stream.ReadExactly(header);
                var reply = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 3))];
                stream.ReadExactly(reply);
                return (header[2], CommonCommand.ConvertByteArrayToString(reply, CodePage.UTF8));
            }
        }

        [Fact]
        public void SecondInstanceExitsAndFirstTakesFreePort()
        {
            // Holding the default service port forces the service to bind another one.
            using (var taken = new TcpListener(IPAddress.Any, Definition.WorkflowServicePort))
            {
                taken.Start();
                // The first port after it that a socket can bind (one in TIME_WAIT cannot).
                var port = Enumerable.Range(Definition.WorkflowServicePort + 1, 100).First((p) =>
                {
                    using (var socket = new Socket(SocketType.Stream, ProtocolType.IP))
                    {
                        try
                        {
                            socket.Bind(new IPEndPoint(IPAddress.Any, p));
                            return true;
                        }
                        catch (SocketException)
                        {
                            return false;
                        }
                    }
                });
                (byte Status, string Content) reply = default;
                // The callback sends a command kind with no handler to the port found above; a
                // SocketException means nothing listens there yet, so it returns false.
                TestSetUp.AssertSecondInstanceExits(TestSetUp.Program("008_WorkflowAppControlService", "WorkflowAppControlService.dll"), (first) =>
                {
                    try
                    {
                        reply = DeviceCommand(port, (Command)0x77, "{}");
                        return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                });
                // Getting any reply on that port shows the first instance took it; the unknown
                // kind is answered with ErrorServiceNotFound and this text.
                Assert.Equal((byte)WorkflowAppControlStatus.ErrorServiceNotFound, reply.Status);
                Assert.Contains("Please confirm protocol spec.", reply.Content);
            }
        }

        [Fact]
        public void RegisteredDevicesAreStoredAndGetServerInformation()
        {
            TestSetUp.Agent(WorkflowAppControlService.Mac.SetUp.DoSetUp);
            using (var printerA = new PrinterDevice("127.0.1.2", new List<(int, int)>()))
            using (var printerB = new PrinterDevice("127.0.1.3", new List<(int, int)>()))
            {
                printerA.Start();
                printerB.Start();
                // The controller's command port, 54935, is what the fake printers receive in the
                // HOST field.
                var controller = new NetworkDeviceController(54935);
                controller.StartController();
                try
                {
                    var deviceA = new NetworkConnectionInformation { ID = "a-0011223344aa", IPAddress = "127.0.1.2", DisplayPCName = "desk" };
                    var deviceB = new NetworkConnectionInformation { ID = "b-0011223344bb", IPAddress = "127.0.1.3", DisplayPCName = "desk" };
                    // A registers before any ServerInfo command, B after one with Duration 90.
                    Assert.Equal(CommandStatus.Success, Send(Command.DeviceServerRegister, deviceA).Status);
                    Assert.Equal(CommandStatus.Success, Send(Command.ServerInfo, new NetworkServerInfo { PCName = "desk", Duration = 90 }).Status);
                    Assert.Equal(CommandStatus.Success, Send(Command.DeviceServerRegister, deviceB).Status);
                    Assert.Equal(CommandStatus.Success, Send(Command.DeviceServerUnregister, deviceB).Status);

                    // Unregistering B removes it from the stored connections, leaving only A.
                    Assert.Equal("a-0011223344aa", new ConnectionInfoManager().LoadConnectionInformation().Single().ID);
                    // A was sent the duration 60 that applies before any ServerInfo, B got 90, and
                    // unregistering B leaves what B was sent in place.
                    Assert.Matches("^USER=\"desk\";HOST=.*:54935;DURATION=60$", printerA.WorkflowInfo);
                    Assert.Matches("^USER=\"desk\";HOST=.*:54935;DURATION=90$", printerB.WorkflowInfo);
                }
                finally
                {
                    controller.StopController();
                }
            }
        }

        [Fact]
        public void ServerInformationGoesByPhoenixOrSnmpAsTheTableSays()
        {
            TestSetUp.Agent(WorkflowAppControlService.Mac.SetUp.DoSetUp);
            // The tuple list given to each fake decides which path the setter takes: the first
            // fake is asserted to be written over Phoenix, the second over SNMP.
            using (var phoenix = new PrinterDevice("127.0.1.2", new List<(int, int)> { (3, 0), (11, 1) }))
            using (var snmp = new PrinterDevice("127.0.1.3", new List<(int, int)> { (11, 0) }))
            {
                phoenix.Start();
                snmp.Start();
                var setter = new ServerInfoSetter();
                var serverInfo = new ServerInfo { IPAddress = "127.0.0.1", PortNumber = 54935 };
                // Device A has no DisplayPCName and the call still succeeds.
                Assert.True(setter.SetServerInformation(new NetworkConnectionInformation { ID = "a", IPAddress = "127.0.1.2" }, serverInfo));
                Assert.True(setter.SetServerInformation(new NetworkConnectionInformation { ID = "b", IPAddress = "127.0.1.3", DisplayPCName = "desk" }, serverInfo));
                Assert.Equal("Phoenix", phoenix.WorkflowInfoSetBy);
                Assert.Equal("SNMP", snmp.WorkflowInfoSetBy);
                // The SNMP write uses DisplayPCName as USER, the address and port from serverInfo
                // as HOST, and 60 as DURATION.
                Assert.Equal("USER=\"desk\";HOST=127.0.0.1:54935;DURATION=60", snmp.WorkflowInfo);
                Assert.False(setter.SetServerInformation(new NetworkConnectionInformation { ID = "c", IPAddress = "127.0.1.4" }, serverInfo));
            }
        }

        [Fact]
        public void WakeupPacketMovesDeviceAndResendsInformation()
        {
            TestSetUp.Agent(WorkflowAppControlService.Mac.SetUp.DoSetUp);
            using (var printer = new PrinterDevice("127.0.1.2", new List<(int, int)>()))
            {
                printer.Start();
                var controller = new NetworkDeviceController(54935);
                controller.StartController();
                try
                {
                    Send(Command.DeviceServerRegister, new NetworkConnectionInformation { ID = "a-0011223344AA", IPAddress = "127.0.1.9", DisplayPCName = "desk" });
                    Assert.Null(printer.WorkflowInfo);
                    var data = new byte[] { 0x57, 0x46, 0x3d, 0x00, 0x11, 0x22, 0x33, 0x44, 0xaa };
                    // Packet: type byte 2, the data length as a two-byte value in host byte order,
                    // then the data; the length here is 9.
                    var packet = new byte[] { 0x02 }.Concat(BitConverter.GetBytes((short)data.Length)).Concat(data).ToArray();
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.1.2"), 0)))
                    {
                        udp.Send(packet, packet.Length, "127.0.0.1", 54955);
                    }
                    // The controller moves the device to the sender's address and sends its
                    // information there, which this wait detects.
                    TestSetUp.WaitFor(() => printer.WorkflowInfo != null);
                }
                finally
                {
                    controller.StopController();
                }
            }
        }

        [Fact]
        public void DeviceCommandsLaunchAndReachWorkflowApp()
        {
            TestSetUp.Agent(WorkflowAppControlService.Mac.SetUp.DoSetUp);
            var workflows = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/WorkflowApp/workflows.json"));
            // The workflows.json path is quoted so it stays a single argument even if it contains
            // spaces.
            var start = TestSetUp.Program("stubs/WorkflowApp", "WorkflowApp.dll", "\"" + workflows + "\"");
            // HOME is copied into the child's environment.
            start.Environment["HOME"] = System.Environment.GetEnvironmentVariable("HOME");
            var app = Process.Start(start);
            var controller = new NetworkDeviceController(54935);
            try
            {
                var pushScanApp = Path.Combine(WorkflowAppControlService.Mac.Plist.AppDirectoryUtil.CreateAppDirIfNeeded(), "pushScanApp.plist");
                // The stub app writes pushScanApp.plist into the app directory on start; once the
                // file exists the app is stopped, and the commands below run with no instance of
                // it open.
                TestSetUp.WaitFor(() => File.Exists(pushScanApp));
                app.Kill();
                app.WaitForExit();
                controller.StartController();

                // Status 0 is success; the listed workflows come from workflows.json.
                var list = DeviceCommand(54935, Command.ListWorkflows, "{\"model_name\":\"M\",\"serial_number\":\"S\",\"start_index\":1,\"count\":5,\"sort_order\":\"date\"}");
                Assert.Equal(0, list.Status);
                Assert.Equal("{\"next_page\":false,\"workflows\":[{\"date\":\"2026-12-02\",\"description\":\"Scans and reads the text\",\"id\":\"wf-2\",\"name\":\"Scan to text\",\"user\":\"bob\"}]}", list.Content);
                Assert.Contains("\"output_file_type\":\"pdf\"", DeviceCommand(54935, Command.GetWorkflowDetail, "{\"id\":\"wf-1\"}").Content);
                Assert.Equal((0, "{}"), DeviceCommand(54935, Command.ExecuteWorkflow, "{\"id\":\"wf-1\"}"));
                Assert.Equal((0, "{}"), DeviceCommand(54935, Command.ExecuteButtonWorkflow, "{\"model_name\":\"M\",\"serial_number\":\"S\",\"button_number\":\"2\"}"));
                // An unknown workflow id is answered with status 129, 0x81.
                Assert.Equal(129, DeviceCommand(54935, Command.ExecuteWorkflow, "{\"id\":\"wf-9\"}").Status);
            }
            finally
            {
                controller.StopController();
                // Any app instance started while serving is killed by bundle ID.
                foreach (var running in AppKit.NSRunningApplication.GetRunningApplications("com.norvirex.WorkflowApp"))
                {
                    Process.GetProcessById(running.ProcessIdentifier).Kill();
                }
            }
        }

        [Fact]
        public void AppNotificationsAreKeptWithTheirPushScanPlist()
        {
            // This test needs no service setup, so an empty action is passed.
            TestSetUp.Agent(() => { });
            NSError error;
            var library = NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.LibraryDirectory, NSSearchPathDomain.User, null, false, out error).Path;
            // The plist sits in the sandbox container of com.example.scan under the user's Library
            // folder; its one entry has nProtocol 2 and bPass true.
            var plist = Path.Combine(library, "Containers/com.example.scan/Data/Library/Application Support/com.example.scan/PushScan.plist");
            Directory.CreateDirectory(Path.GetDirectoryName(plist));
            File.WriteAllText(plist, @"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict><key>kAppPath</key><string>/apps/scan</string><key>kPushScanInfo</key><dict>
<key>dev1</key><dict><key>bPass</key><true/><key>nProtocol</key><integer>2</integer><key>sIP</key><string>127.0.1.2</string></dict>
</dict></dict></plist>");
            using (var manager = new AppNotificationManager())
            using (var store = new PushScanAppInfoStore(manager))
            {
                var center = NSDistributedNotificationCenter.DefaultCenter;
                // The notification's object is the bundle ID whose container plist the store
                // reads.
                center.PostNotificationName("UpdateNETServer", "com.example.scan", null, true);
                TestSetUp.WaitFor(() => store.AppInfo != null);
                var info = store.AppInfo.PushScanAppInfo;
                Assert.Equal("/apps/scan", info.AppPath);
                // nProtocol 2 is read as Protocol.IPAddress, and bPass as Pass.
                Assert.Equal(Protocol.IPAddress, info.PushScanInfoDict["dev1"].Protocol);
                Assert.True(info.PushScanInfoDict["dev1"].Pass);

                // FinishLaunching passes a bundle ID and a plist path joined by a semicolon.
                center.PostNotificationName("FinishLaunching", "com.example.oem;" + plist, null, true);
                center.PostNotificationName("UpdateUSBServer", "com.example.missing", null, true);
                // Neither notification replaces the stored app; a fixed wait is used since no
                // change is expected to wait for.
                System.Threading.Thread.Sleep(500);
                Assert.Equal("com.example.scan", store.AppInfo.BundleID);
            }
            using (var manager = new AppNotificationManager())
            using (var reloaded = new PushScanAppInfoStore(manager))
            {
                // A fresh manager and store load the app info saved earlier, including the path of
                // its plist.
                Assert.Equal("com.example.scan", reloaded.AppInfo.BundleID);
                Assert.Equal(plist, reloaded.AppInfo.PushScanPlistPath);
            }
        }
    }
}
