// Stand-in for a network printer (see PrinterDevice), and the two things such a device sends to
// the workflow agent: a wake-up packet and a workflow command.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Printer
{
    internal static class Program
    {
        private const string Usage = @"usage:
  Printer serve ADDRESS [TYPE:STATUS,...]      serve SNMP and Phoenix at ADDRESS with that capability table
  Printer wakeup FROM-ADDRESS HOST MAC         send a wake-up packet from FROM-ADDRESS to HOST, udp/54955
  Printer command HOST PORT CATEGORY KIND JSON send one command frame and print the reply";

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "serve" when args.Length >= 2:
                    var table = args.Length > 2 ? args[2].Split(',').Select((c) => (int.Parse(c.Split(':')[0]), int.Parse(c.Split(':')[1]))).ToList() : new System.Collections.Generic.List<(int, int)>();
                    var printer = new PrinterDevice(args[1], table);
                    printer.Start();
                    printer.WaitForShutdown();
                    return 0;
                case "wakeup" when args.Length == 4:
                    // 0x02, the data length in machine byte order, then "WF=" and the 6 MAC bytes.
                    var data = Encoding.ASCII.GetBytes("WF=").Concat(Convert.FromHexString(args[3].Replace(":", ""))).ToArray();
                    var packet = new byte[] { 0x02 }.Concat(BitConverter.GetBytes((short)data.Length)).Concat(data).ToArray();
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(args[1]), 0)))
                    {
                        udp.Send(packet, packet.Length, args[2], 54955);
                    }
                    return 0;
                case "command" when args.Length == 6:
                    return Command(args[1], int.Parse(args[2]), byte.Parse(args[3]), Convert.ToByte(args[4], 16), args[5]);
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
        }

        private static int Command(string host, int port, byte category, byte kind, string json)
        {
            var content = Encoding.UTF8.GetBytes(json);
            var header = new byte[] { category, kind, 0xfd, 0xe9 }.Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(content.Length))).ToArray();
            using (var client = new TcpClient(host, port))
            {
                var stream = client.GetStream();
                stream.Write(header.Concat(content).ToArray());
                var reply = new byte[7];
                stream.ReadExactly(reply);
                var body = new byte[IPAddress.NetworkToHostOrder(BitConverter.ToInt32(reply, 3))];
                stream.ReadExactly(body);
                Console.WriteLine($"category={reply[0]} kind=0x{reply[1]:x2} status=0x{reply[2]:x2} content={Encoding.UTF8.GetString(body)}");
                return 0;
            }
        }
    }
}
