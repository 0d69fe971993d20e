using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Norvirex.Common;
using Norvirex.Common.DeviceControl;
using Norvirex.Connection.Network;
using Norvirex.Phoenix;
using Printer;
using WorkflowAppControlService.Impl;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        private static BrNetworkSnmpClient Client(string ip)
        {
            var client = new BrNetworkSnmpClient();
            Assert.True(client.Connect(ip));
            return client;
        }

        [Fact]
        public void CapabilityColumnsAreReadInStep()
        {
            // Three rows, so the type and status columns must each come back as three values in
            // the same row order.
            using (var printer = new PrinterDevice("127.0.1.2", new List<(int, int)> { (3, 0), (11, 1), (5, 1) }))
            using (var client = Client("127.0.1.2"))
            {
                printer.Start();
                var type = new OID_PhoenixCapabilityType();
                var status = new OID_PhoenixCapabilityStatus();
                new BrOID(client).EvaluateOIDs(new List<MIBQueryObject> { type, status }, 1000, 3);
                Assert.Equal(new[] { 3, 11, 5 }, type.GetValue());
                Assert.Equal(new[] { 0, 1, 1 }, status.GetValue());
            }
        }

        [Fact]
        public void WorkflowInfoSetIsAcceptedOrRefused()
        {
            using (var printer = new PrinterDevice("127.0.1.2", new List<(int, int)>()))
            using (var client = Client("127.0.1.2"))
            {
                printer.Start();
                var accepted = new OID_PCAppWorkflowInfo("USER=\"pc\";HOST=127.0.0.1:54925;DURATION=60", BrCharacterSet.E_CHARACTERSET_7BITMS_ISO);
                new BrOIDSetter(client).UpdateOIDs(new List<MIBSetObject> { accepted }, 1000, 3);
                // IsEvaluated shows a reply came back; State then tells success from refusal.
                Assert.True(accepted.IsEvaluated());
                Assert.Equal(BrOIDSetter.FunctionState.Success, accepted.State);
                Assert.Equal("USER=\"pc\";HOST=127.0.0.1:54925;DURATION=60", printer.WorkflowInfo);

                // 300 characters are refused: the set is still evaluated but ends in Error, and
                // the printer keeps the earlier value.
                var refused = new OID_PCAppWorkflowInfo(new string('x', 300), BrCharacterSet.E_CHARACTERSET_7BITMS_ISO);
                new BrOIDSetter(client).UpdateOIDs(new List<MIBSetObject> { refused }, 1000, 3);
                Assert.True(refused.IsEvaluated());
                Assert.Equal(BrOIDSetter.FunctionState.Error, refused.State);
                Assert.StartsWith("USER=", printer.WorkflowInfo);
            }
        }

        [Fact]
        public void SilentDeviceGivesNoResultAfterTimeout()
        {
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.1.3"), BrNetworkSnmpClient.Port)))
            using (var client = Client("127.0.1.3"))
            {
                var watch = Stopwatch.StartNew();
                var info = new OID_PCAppWorkflowInfo("x", BrCharacterSet.E_CHARACTERSET_7BITMS_ISO);
                new BrOIDSetter(client).UpdateOIDs(new List<MIBSetObject> { info }, 200, 2);
                var type = new OID_PhoenixCapabilityType();
                new BrOID(client).EvaluateOIDs(new List<MIBQueryObject> { type }, 200, 2);
                Assert.False(info.IsEvaluated());
                Assert.Null(type.GetValue());
                // Two calls with the short timeout must together take at least 700 ms, yet end
                // well inside 3 seconds.
                Assert.InRange(watch.ElapsedMilliseconds, 700, 3000);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task PhoenixPostReturnsStatusPerItem()
        {
            using (var printer = new PrinterDevice("127.0.1.2", new List<(int, int)>()))
            using (var phoenix = new MIBviaPhoenixForMac())
            {
                printer.Start();
                var request = new Request { Items = new List<Mib>() };
                // The first key is the workflow info and is stored; the second, the standard
                // MIB-II sysName object, is answered with status 1.
                request.Items.Add(new StringMib { Key = BrMibDefinition.PCAppWorkflowInfo, value = "USER=\"pc\"" });
                request.Items.Add(new StringMib { Key = "1.3.6.1.2.1.1.5.0", value = "name" });
                var response = await phoenix.PostMibAsync("127.0.1.2", request);
                Assert.Equal(new[] { "0", "1" }, response.Items.Select((i) => i.Status));
                Assert.Equal("USER=\"pc\"", printer.WorkflowInfo);
            }
        }
    }
}
