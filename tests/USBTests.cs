/*
 * Exercises the macOS USB layer against a DeviceFolder fake, in which each added device is a
 * folder whose files stand for its endpoints. Tests write what the device sends into *.from-device
 * files and read what the host sent from *.from-host files, while workflow.status and device.plist
 * expose device state. The tests enumerate devices and read their descriptors, then move bytes
 * through the print, scan and workflow services. They also check that native failures surface as
 * typed exceptions, and run the command server and client over a workflow connection. Command
 * frames are built by hand with Frame and Length so the tests can check exact bytes on both sides.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AppControl;
using AppControl.Extension.Interface;
using AppControl.Extension.Mac.Impl;
using AppControl.Extension.Service;
using Foundation;
using Norvirex.IO;
using WorkflowCommand.Message;
using Xunit;

namespace Tests
{
    public class USBTests
    {
        /// <summary>
        /// Descriptor extras given only to device "a": a device ID string whose MDL field the test
        /// reads back, and one interface of class 7, the USB printer class, with a single pipe of
        /// packet size 512.
        /// </summary>
        private const string ExtraInfo = @"
<key>extraInfo</key><dict><key>msVendorCode</key><integer>7</integer><key>deviceId</key><string>MFG:Vendor;MDL:Model A;</string></dict>
<key>interfaces</key><array><dict><key>number</key><integer>0</integer><key>endpointCount</key><integer>1</integer>
<key>interfaceClass</key><integer>7</integer><key>interfaceSubClass</key><integer>1</integer><key>pipes</key><array><dict>
<key>direction</key><integer>1</integer><key>interval</key><integer>0</integer><key>maxPacketSize</key><integer>512</integer>
<key>number</key><integer>1</integer><key>transferType</key><integer>2</integer></dict></array></dict></array>";

        /// <summary>
        /// Common setup plus the USB socket implementations registered for the command socket
        /// interfaces; only the server and client tests call it, before they build
        /// USBCommandServiceServer or USBCommandServiceClient.
        /// </summary>
        private static void SetUp()
        {
            TestSetUp.DoSetUp();
            DIContainer.Register<IUSBCommandSocketFactory, USBCommandSocketFactory>();
            DIContainer.Register<IUSBWorkflowSocket, USBWorkflowSocket>();
        }

        /// <summary>
        /// Joins the parts in order into one frame, such as a header, its Length bytes and the
        /// content.
        /// </summary>
        private static byte[] Frame(params byte[][] parts)
        {
            return parts.SelectMany((p) => p).ToArray();
        }

        /// <summary>
        /// Four-byte big-endian length whose top two bytes are always zero, so only contents
        /// shorter than 65536 bytes are encoded right; a 300-byte content gives {0, 0, 1, 44}.
        /// </summary>
        private static byte[] Length(byte[] content)
        {
            return new byte[] { 0, 0, (byte)(content.Length >> 8), (byte)content.Length };
        }

        [Fact]
        public void EnumeratesDevicesAndReadsCapabilities()
        {
            using (var devices = new DeviceFolder())
            {
                // Only "a" gets the extra descriptor data; "c" has no serial number, which
                // enumeration reports as null.
                devices.Add("a", 0x1234, 0x0101, "SER-A", true, ExtraInfo);
                devices.Add("b", 0x5678, 0x0202, "SER-B", false);
                devices.Add("c", 0x5678, 0x0303, null);

                // Enumeration is expected to return devices in the order they were added.
                Assert.Equal(new[] { "SER-A", "SER-B", null }, BRIOKit.EnumerateDevices().Select((d) => d.SerialNumber));
                // Filtering by vendor alone leaves only "a", since both other devices use 0x5678.
                var a = BRIOKit.EnumerateDevicesWithVendors(new[] { new NSNumber(0x1234) }).Single();
                Assert.Equal("Model a", a.ProductName);
                Assert.Equal(336592896u, a.LocationId);
                Assert.Equal("Model A", a.ExtraInfo.DeviceIdDictionary["MDL"].ToString());
                Assert.Equal(512, a.Interfaces.Single().Pipes.Single().MaxPacketSize);
                // Both vendor and product ID must match, so 0x5678 with product 0x0101 matches no
                // device.
                Assert.Equal("SER-B", BRIOKit.DeviceWithVendorId(0x5678, 0x0202).Single().SerialNumber);
                Assert.Empty(BRIOKit.DeviceWithVendorId(0x5678, 0x0101));

                // The serial number is part of the existence check, so SER-B under the IDs of "a"
                // is not found.
                Assert.True(BRIOKit.DeviceExistsWithVendorId(0x1234, 0x0101, "SER-A"));
                Assert.False(BRIOKit.DeviceExistsWithVendorId(0x1234, 0x0101, "SER-B"));
                Assert.True(BRIOKitService.getDeviceHasPrinter(a));
                Assert.False(BRIOKitService.getDeviceHasScanner(a));
                Assert.Equal(2, BRIOKitService.getDeviceHasButtonRegistration(a));
                // HasWorkflow follows the flag passed to Add, true for "a" and false for "b"; a
                // null serial number matches any unit of the model.
                Assert.True(MacBrUSB.GetUSBDevice(0x1234, 0x0101, null, false, false).HasWorkflow);
                Assert.False(MacBrUSB.GetUSBDevice(0x5678, 0x0202, null, false, false).HasWorkflow);
                // A serial number that no unit of this model has yields null rather than another
                // unit.
                Assert.Null(MacBrUSB.GetUSBDevice(0x1234, 0x0101, "SER-B", false, false));
            }
        }

        [Fact]
        public void PrintAndScanServicesCarryBytes()
        {
            using (var devices = new DeviceFolder())
            {
                // Two units of one model, so found holds both and found[0] is "a", whose folder
                // the assertions read.
                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                devices.Add("b", 0x1234, 0x0101, "SER-B");
                var found = BRIOKit.DeviceWithVendorId(0x1234, 0x0101);
                var device = found[0];
                var job = System.Text.Encoding.ASCII.GetBytes("%!PS job");
                var print = new BRUSBPrintService(device);
                // A service for the other unit of the same model leaves this one on its device.
                new BRUSBPrintService(found[1]);
                print.OpenInterface();
                // The buffer is pinned so the address handed to write stays valid while the native
                // side reads it; the handle is freed right after.
                var pinned = System.Runtime.InteropServices.GCHandle.Alloc(job, System.Runtime.InteropServices.GCHandleType.Pinned);
                // Zero is the success code; the bytes appear in print.from-host once the interface
                // is closed.
                Assert.Equal(0, print.write(pinned.AddrOfPinnedObject(), (uint)job.Length));
                pinned.Free();
                print.CloseInterface();
                Assert.Equal(job, File.ReadAllBytes(Path.Combine(folder, "print.from-host")));
                // Closing an interface that is already closed fails with BRUSBIOException.
                Assert.Throws<BRUSBIOException>(() => print.CloseInterface());

                // The device-side data is written before the interface opens, so read finds it
                // waiting.
                File.WriteAllBytes(Path.Combine(folder, "scan.from-device"), new byte[] { 1, 2, 3 });
                var scan = new BRUSBScanService(device);
                new BRUSBScanService(found[1]);
                scan.OpenInterface();
                var buffer = new byte[16];
                pinned = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                // size goes in as the buffer capacity, 16, and comes back as the count actually
                // read, 3, which limits the bytes compared below.
                uint size = (uint)buffer.Length;
                Assert.Equal(0, scan.read(pinned.AddrOfPinnedObject(), ref size, 1, 10));
                pinned.Free();
                scan.CloseInterface();
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take((int)size));

                var workflow = MacBrUSB.CreateWorkflowConnection(MacBrUSB.GetUSBDevice(0x1234, 0x0101, "SER-A", true, true));
                // A connection to a different unit opens without error; only a second connection
                // to the same device is refused.
                MacBrUSB.CreateWorkflowConnection(MacBrUSB.GetUSBDevice(0x1234, 0x0101, "SER-B", true, true));
                workflow.Write(job, 0, job.Length);
                // Only the folder of "a" receives the workflow bytes.
                Assert.Equal(job, File.ReadAllBytes(Path.Combine(folder, "workflow.from-host")));
            }
        }

        [Fact]
        public void NativeErrorCodesMapToExceptions()
        {
            using (var devices = new DeviceFolder())
            {
                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                // A null serial number picks the only unit present, "a".
                var device = MacBrUSB.GetUSBDevice(0x1234, 0x0101, null, true, true);
                var connection = MacBrUSB.CreateWorkflowConnection(device);
                connection.SetTimeout(50, Norvirex.Common.DeviceControl.BrConnectionDirection.In);
                // With a short inbound timeout and nothing in workflow.from-device, the read ends
                // in BRUSBIOTimeoutException.
                Assert.Throws<BRUSBIOTimeoutException>(() => connection.Read(new byte[4], 0, 4));
                // The first connection is still open, so a second one to the same device is
                // refused with BRUSBIOExclusiveAccessException.
                Assert.Throws<BRUSBIOExclusiveAccessException>(() => MacBrUSB.CreateWorkflowConnection(device));

                devices.Add("b", 0x5678, 0x0202, "SER-B");
                var detached = MacBrUSB.GetUSBDevice(0x5678, 0x0202, null, true, true);
                // Deleting device.plist detaches "b" after its device object was obtained.
                File.Delete(Path.Combine(devices.Root, "b", "device.plist"));
                var ex = Assert.Throws<BRUSBIOException>(() => MacBrUSB.CreateWorkflowConnection(detached));
                // The type check is exact: a detached device must raise the base BRUSBIOException,
                // not one of the subclasses asserted above.
                Assert.Equal(typeof(BRUSBIOException), ex.GetType());
            }
        }

        [Fact]
        public void ServerServesPendingRequestThroughPlugin()
        {
            SetUp();
            using (var devices = new DeviceFolder())
            {
                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                var content = CommonCommand.ConvertStringToByteArray("{\"id\":\"wf-9\"}", CodePage.UTF8);
                // The request frame is plugin 7, command 3, two fixed bytes, the length and the
                // JSON body, placed where the server will read it.
                File.WriteAllBytes(Path.Combine(folder, "workflow.from-device"), Frame(new byte[] { 7, 3, 0xfd, 0xe9 }, Length(content), content));

                // The callback reads the device's workflow status through vendor and product IDs
                // cast from v and p, and returns true only while that status is kRunning.
                var server = new USBCommandServiceServer(0x1234, 0x0101, "SER-A", (v, p, s) =>
                {
                    MacBrUSB.MacBrUSBDeviceWorkflowStatus status;
                    MacBrUSB.GetUSBDevice((ushort)v, (ushort)p, null, false, false).GetDeviceWorkflowStatus(out status);
                    return status == MacBrUSB.MacBrUSBDeviceWorkflowStatus.kRunning;
                });
                // Plugin number 7 matches the first byte of the queued request.
                server.RegisterServicePlugin(7, new AppControlTests.DetailPlugin());
                server.StartServer();
                var reply = Path.Combine(folder, "workflow.from-host");
                // Polls up to 100 times at 50 ms, about five seconds, until the server has written
                // a reply.
                for (int i = 0; i < 100 && !File.Exists(reply); i++)
                {
                    Thread.Sleep(50);
                }
                // While the server runs the device reports "Working"; after StopServer it reads
                // "None".
                Assert.Equal("Working", File.ReadAllText(Path.Combine(folder, "workflow.status")));
                server.StopServer();

                var bytes = File.ReadAllBytes(reply);
                // A reply header is plugin, command and a status byte, 0 here, followed by a
                // four-byte length, so the JSON body starts at index 7.
                Assert.Equal(new byte[] { 7, 3, 0 }, bytes[..3]);
                Assert.Contains("\"name\":\"detail of wf-9\"", CommonCommand.ConvertByteArrayToString(bytes[7..], CodePage.UTF8));
                Assert.Equal("None", File.ReadAllText(Path.Combine(folder, "workflow.status")));
            }
        }

        [Fact]
        public void ClientGetsReplyDeviceErrorOrConnectionFailure()
        {
            SetUp();
            using (var devices = new DeviceFolder())
            {
                // Client for plugin 7 on unit SER-A, encoding bodies as UTF-8.
                var client = new USBCommandServiceClient(0x1234, 0x0101, "SER-A", 7, CodePage.UTF8);
                // No device folder exists yet, so the client reports CommandFailure with this
                // message.
                var none = client.ProcessCommandRequest<GetWorkflowDetailRequest, GetWorkflowDetailResponse>(3, new GetWorkflowDetailRequest { ID = "1" });
                Assert.Equal(CommandStatus.CommandFailure, none.Status);
                Assert.Equal("Connection has failed.", none.ErrorMessage);

                var folder = devices.Add("a", 0x1234, 0x0101, "SER-A");
                var fromDevice = Path.Combine(folder, "workflow.from-device");
                var reply = CommonCommand.ConvertStringToByteArray("{\"id\":\"1\",\"name\":\"Scan to file\"}", CodePage.UTF8);
                // The reply is queued before the request is sent; status 0 maps to Succeeded.
                File.WriteAllBytes(fromDevice, Frame(new byte[] { 7, 3, 0 }, Length(reply), reply));
                var result = client.ProcessCommandRequest<GetWorkflowDetailRequest, GetWorkflowDetailResponse>(3, new GetWorkflowDetailRequest { ID = "1" });
                Assert.Equal(CommandStatus.Succeeded, result.Status);
                Assert.Equal("Scan to file", result.Result.Name);
                var sent = File.ReadAllBytes(Path.Combine(folder, "workflow.from-host"));
                // Requests carry a four-byte header, one byte longer than replies, so after the
                // length the body begins at index 8.
                Assert.Equal(new byte[] { 7, 3, 0xfd, 0xe9 }, sent[..4]);
                Assert.Equal("{\"id\":\"1\"}", CommonCommand.ConvertByteArrayToString(sent[8..], CodePage.UTF8));

                var error = CommonCommand.ConvertStringToByteArray("{\"message\":\"busy\"}", CodePage.UTF8);
                // A nonzero status, 0x81, is passed through as the CommandStatus value, and the
                // "message" field of the body becomes ErrorMessage.
                File.WriteAllBytes(fromDevice, Frame(new byte[] { 7, 3, 0x81 }, Length(error), error));
                var failed = client.ProcessCommandRequest(3, new GetWorkflowDetailRequest { ID = "1" });
                Assert.Equal((CommandStatus)0x81, failed.Status);
                Assert.Equal("busy", failed.ErrorMessage);
            }
        }
    }
}
