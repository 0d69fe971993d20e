/*
 * Wraps one MacBrUSB workflow connection as a command socket. Connect finds the device and opens
 * the connection, Send and Receive pass byte ranges through it, and Disconnect, Shutdown or
 * Dispose release it. A null connection field is the only sign of being unconnected. Timeouts set
 * before Connect are held in two fields and applied by Connect.
 */
using System;

namespace AppControl.Extension.Mac.Impl
{
    public class USBCommandSocket : Interface.IUSBCommandSocket
    {
        /// <summary>
        /// Null whenever no connection is open; every method checks it before use.
        /// </summary>
        Norvirex.IO.MacBrUSB.MacWorkflowUSBConnection connection;

        public bool Connected
        {
            get
            {
                return connection != null;
            }
        }
        /// <summary>
        /// Pending In and Out timeouts, 100 each until SetTimeout changes them while unconnected;
        /// Connect applies them to each new connection.
        /// </summary>
        int _readTimeout = 100;
        int _writeTimeout = 100;


        /// <summary>
        /// Default constructor.
        /// </summary>
        public USBCommandSocket()
        {
        }

        /// <summary>
        /// Returns true if a connection exists afterwards; an already open connection is kept and
        /// only has the stored timeouts applied again.
        /// </summary>
        public bool Connect(int venderID, int productID, string serial)
        {
            // The lookup matches vendor and product ID and the serial, so only that unit is used.
            using (var dev = Norvirex.IO.MacBrUSB.GetUSBDevice((ushort)venderID, (ushort)productID, serial, true, true))
            {
                // The ?? leaves an existing connection in place, so a second Connect creates
                // nothing new; the device handle is disposed when the using block ends either way.
                connection = connection ?? Norvirex.IO.MacBrUSB.CreateWorkflowConnection(dev);
            }

            if (connection != null)
            {
                connection.SetTimeout(_readTimeout, Norvirex.Common.DeviceControl.BrConnectionDirection.In);
                connection.SetTimeout(_writeTimeout, Norvirex.Common.DeviceControl.BrConnectionDirection.Out);

                return true;
            }
            return false;
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
            }
            connection = null;
        }

        /// <summary>
        /// Returns 0 with no connection instead of throwing, so Connected is what tells this apart
        /// from a read of zero bytes.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count)
        {
            return connection != null ? connection.Read(buffer, offset, count) : 0;
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return connection != null ? connection.Write(buffer, offset, count) : 0;
        }

        /// <summary>
        /// While connected, the timeout goes only to the connection and the stored fields keep
        /// their old values, so a Connect after Disconnect reapplies those older values.
        /// </summary>
        public void SetTimeout(int milisec, Service.ConnectionDirection connectionDirection)
        {
            if (connection != null)
            {
                switch (connectionDirection)
                {
                    case Service.ConnectionDirection.COBOTH:
                        connection.SetTimeout(milisec, Norvirex.Common.DeviceControl.BrConnectionDirection.Both);
                        break;

                    case Service.ConnectionDirection.COIN:
                        connection.SetTimeout(milisec, Norvirex.Common.DeviceControl.BrConnectionDirection.In);
                        break;

                    case Service.ConnectionDirection.COOUT:
                        connection.SetTimeout(milisec, Norvirex.Common.DeviceControl.BrConnectionDirection.Out);
                        break;

                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
            else
            {
                // Unconnected, an unknown direction is ignored here rather than rejected as in the
                // connected branch.
                switch (connectionDirection)
                {
                    case Service.ConnectionDirection.COBOTH:
                        _readTimeout = _writeTimeout = milisec;
                        break;

                    case Service.ConnectionDirection.COIN:
                        _readTimeout = milisec;
                        break;

                    case Service.ConnectionDirection.COOUT:
                        _writeTimeout = milisec;
                        break;
                }
            }
        }

        /// <summary>
        /// Shuts down the chosen direction, then closes the whole connection and clears the field,
        /// so even COIN or COOUT leaves the socket unconnected.
        /// </summary>
        public void Shutdown(Service.ConnectionDirection connectionDirection)
        {
            if (connection != null)
            {
                switch (connectionDirection)
                {
                    case Service.ConnectionDirection.COBOTH:
                        connection.Shutdown(Norvirex.Common.DeviceControl.BrConnectionDirection.Both);
                        break;

                    case Service.ConnectionDirection.COIN:
                        connection.Shutdown(Norvirex.Common.DeviceControl.BrConnectionDirection.In);
                        break;

                    case Service.ConnectionDirection.COOUT:
                        connection.Shutdown(Norvirex.Common.DeviceControl.BrConnectionDirection.Out);
                        break;

                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException();
                }
                connection.Close();
                connection = null;
            }
        }

        #region IDisposable Support

        private bool disposedValue = false; // 重複する呼び出しを検出するには

        /// <summary>
        /// Only disposing == true calls Disconnect; disposedValue makes any later Dispose call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
