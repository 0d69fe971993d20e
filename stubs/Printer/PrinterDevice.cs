// Stand-in for a network printer on a loopback address: an SNMPv1 agent on UDP port 161 with the
// Phoenix capability table it was given and a settable PCAppWorkflowInfo (at most 255 bytes;
// a longer value is refused with badValue), and the Phoenix MIB endpoint over HTTPS on port 443
// with a self-signed certificate made at start and basic authentication. It prints every value
// that is set or posted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Norvirex.Common.DeviceControl;
using Norvirex.Connection.Network;

namespace Printer
{
    public class PrinterDevice : IDisposable
    {
        public const string PhoenixUser = "Public";
        public const string PhoenixPassword = "0000";

        private readonly IPAddress address;
        private readonly List<(int Type, int Status)> capabilities;
        private readonly UdpClient snmp;
        private WebApplication phoenix;

        /// <summary>
        /// The last PCAppWorkflowInfo set by SNMP or posted to Phoenix.
        /// </summary>
        public string WorkflowInfo { get; private set; }

        /// <summary>
        /// "SNMP" or "Phoenix": how WorkflowInfo was last set.
        /// </summary>
        public string WorkflowInfoSetBy { get; private set; }

        public PrinterDevice(string address, List<(int Type, int Status)> capabilities)
        {
            this.address = IPAddress.Parse(address);
            this.capabilities = capabilities;
            snmp = new UdpClient(new IPEndPoint(this.address, BrNetworkSnmpClient.Port));
        }

        public void Start()
        {
            new Thread(ServeSnmp) { IsBackground = true }.Start();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel((options) => options.Listen(address, 443, (listen) => listen.UseHttps(CreateCertificate())));
            phoenix = builder.Build();
            phoenix.MapPost(BrMibDefinition.PhoenixMibPath, (Func<HttpContext, Task<IResult>>)PostMib);
            phoenix.StartAsync().Wait();
            Console.WriteLine($"printer at {address}: SNMP on udp/161, Phoenix on https/443, capabilities {string.Join(",", capabilities.Select((c) => c.Type + ":" + c.Status))}");
        }

        /// <summary>
        /// Returns when the process is asked to stop.
        /// </summary>
        public void WaitForShutdown()
        {
            phoenix.WaitForShutdownAsync().Wait();
        }

        private static X509Certificate2 CreateCertificate()
        {
            var request = new CertificateRequest("CN=printer", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
            {
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
        }

        /// <summary>
        /// Every OID the agent answers, in OID order.
        /// </summary>
        private SortedDictionary<string, object> Objects()
        {
            var objects = new SortedDictionary<string, object>(Comparer<string>.Create(CompareOid));
            for (int row = 0; row < capabilities.Count; row++)
            {
                objects[BrMibDefinition.PhoenixCapabilityType + "." + (row + 1)] = (long)capabilities[row].Type;
                objects[BrMibDefinition.PhoenixCapabilityStatus + "." + (row + 1)] = (long)capabilities[row].Status;
            }
            objects[BrMibDefinition.PCAppWorkflowInfo] = Encoding.ASCII.GetBytes(WorkflowInfo ?? "");
            return objects;
        }

        private static int CompareOid(string a, string b)
        {
            var x = a.Split('.').Select(uint.Parse).ToArray();
            var y = b.Split('.').Select(uint.Parse).ToArray();
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return x.Length.CompareTo(y.Length);
        }

        private void ServeSnmp()
        {
            while (true)
            {
                IPEndPoint from = null;
                SnmpPdu request;
                try
                {
                    request = SnmpPdu.Decode(snmp.Receive(ref from));
                }
                catch (SocketException)
                {
                    return;
                }
                catch (Exception)
                {
                    continue;
                }
                // The community is echoed without being checked, whereas a real SNMPv1 agent
                // discards a message whose community it does not accept.
                var response = new SnmpPdu() { Community = request.Community, Type = SnmpPdu.GetResponse, RequestId = request.RequestId, VarBinds = request.VarBinds };
                var objects = Objects();
                var answers = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < request.VarBinds.Count && response.ErrorStatus == 0; i++)
                {
                    var oid = request.VarBinds[i].Key;
                    var found = request.Type == SnmpPdu.GetNextRequest ? objects.FirstOrDefault((o) => CompareOid(o.Key, oid) > 0) : objects.FirstOrDefault((o) => o.Key == oid);
                    if (found.Key == null)
                    {
                        // noSuchName
                        response.ErrorStatus = 2;
                    }
                    else if (request.Type == SnmpPdu.SetRequest)
                    {
                        var value = request.VarBinds[i].Value as byte[];
                        // Setting a capability row gives badValue here, whereas an SNMPv1 agent
                        // reports an object it will not set as noSuchName.
                        if (oid != BrMibDefinition.PCAppWorkflowInfo || value == null || value.Length > 255)
                        {
                            // badValue
                            response.ErrorStatus = 3;
                        }
                        else
                        {
                            // Each accepted value takes effect at once, so a later varbind that
                            // fails still leaves earlier ones applied, whereas an SNMPv1 set takes
                            // effect for all of its varbinds or for none.
                            SetWorkflowInfo("SNMP", Encoding.ASCII.GetString(value));
                        }
                    }
                    response.ErrorIndex = response.ErrorStatus == 0 ? 0 : i + 1;
                    answers.Add(request.Type == SnmpPdu.SetRequest || found.Key == null ? request.VarBinds[i] : found);
                }
                if (response.ErrorStatus == 0)
                {
                    response.VarBinds = answers;
                }
                var data = response.Encode();
                snmp.Send(data, data.Length, from);
            }
        }

        private async Task<IResult> PostMib(HttpContext context)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(PhoenixUser + ":" + PhoenixPassword));
            if (context.Request.Headers.Authorization.ToString() != expected)
            {
                return Results.Unauthorized();
            }
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var results = new JsonArray();
            foreach (var item in body["items"].AsArray())
            {
                var key = item["key"]?.ToString();
                var value = item["value"]?.ToString();
                var accepted = key == BrMibDefinition.PCAppWorkflowInfo && value != null && value.Length <= 255;
                if (accepted)
                {
                    SetWorkflowInfo("Phoenix", value);
                }
                results.Add(new JsonObject { ["key"] = key, ["status"] = accepted ? "0" : "1" });
            }
            return Results.Json(new JsonObject { ["items"] = results });
        }

        private void SetWorkflowInfo(string how, string value)
        {
            WorkflowInfo = value;
            WorkflowInfoSetBy = how;
            Console.WriteLine($"PCAppWorkflowInfo set by {how}: {value}");
        }

        public void Dispose()
        {
            snmp.Dispose();
            phoenix?.StopAsync().Wait();
        }
    }
}
