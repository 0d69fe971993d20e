using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Norvirex.Common.DeviceControl;

namespace Norvirex.Connection.Network
{
    /// <summary>
    /// SNMPv1 client of one device, over UDP port 161.
    /// </summary>
    public class BrNetworkSnmpClient : IDisposable
    {
        public const int Port = 161;

        private UdpClient udp;

        private IPEndPoint device;

        private int lastRequestId = new Random().Next(1, 0x10000);

        public bool Connect(string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                return false;
            }
            device = new IPEndPoint(address, Port);
            udp = new UdpClient(address.AddressFamily);
            return true;
        }

        /// <summary>
        /// Sends the request up to tryCount times, waiting timeout ms for each answer; null when
        /// the device does not answer.
        /// </summary>
        public SnmpPdu Request(byte type, List<KeyValuePair<string, object>> varBinds, int timeout, int tryCount)
        {
            var request = new SnmpPdu() { Community = BrMibDefinition.Community, Type = type, RequestId = ++lastRequestId, VarBinds = varBinds };
            var data = request.Encode();
            udp.Client.ReceiveTimeout = timeout;
            for (int i = 0; i < tryCount; i++)
            {
                udp.Send(data, data.Length, device);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        var response = SnmpPdu.Decode(udp.Receive(ref from));
                        if (response.RequestId == request.RequestId && response.Type == SnmpPdu.GetResponse)
                        {
                            return response;
                        }
                    }
                }
                catch (SocketException)
                {
                    // No answer in time (or the port is closed): try again.
                }
                catch (System.IO.InvalidDataException)
                {
                }
            }
            return null;
        }

        public void Dispose()
        {
            udp?.Dispose();
        }
    }
}
