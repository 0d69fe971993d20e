/*
 * Keeps a list of registered network devices and keeps telling each one which local address, port
 * and polling duration it should use to reach this PC. StartController brings up four parts: a
 * network command server, a named-pipe server whose plugin events add devices, remove devices or
 * change the duration, a polling thread, and a UDP wake-up listener. The polling thread loads the
 * saved device list, then each round copies it under _lockObj and sends every device a copy of the
 * _serverInfo template whose IPAddress is the local address on that device's subnet. A wake-up
 * packet whose MAC text appears in a device ID updates that device's IP and resends its info at
 * once. AddDevice and RemoveDevice change both the in-memory list and the stored list through
 * IConnectionInfoManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using AppControl;
using AppControl.Interface;
using AppControl.InterService;
using AppControl.Service;
using WorkflowAppControlService.Interface;
using WorkflowAppControlService.Plugin;
using WorkflowCommand.Common;
using Command = WorkflowCommand.Common.Definition.CommandKind;

namespace WorkflowAppControlService
{
    /// <summary>
    /// _connections is read or changed by the polling thread, the wake-up listener thread and the
    /// named-pipe plugin handlers, and every one of those accesses goes through _lockObj.
    /// </summary>
    public class NetworkDeviceController
    {
        private readonly IConnectionInfoManager connectionInfoManager;
        private readonly IServerInfoSetter serverInfoSetter;
        private readonly ILogger logger;
        private NetworkCommandServiceServer _networkDeviceServer = null;
        private bool _controllerStarted = false;
        private Thread _networkDeviceControllerThread = null;
        private bool _inProcessing = false;
        private object _lockObj = new object();
        /// <summary>
        /// Replaced wholesale by the loaded list when the polling thread starts; before that it
        /// only holds devices added in this run.
        /// </summary>
        private List<NetworkConnectionInformation> _connections = new List<NetworkConnectionInformation>();
        /// <summary>
        /// Used both as the listening port of the network command server and as the port sent to
        /// devices in the server info.
        /// </summary>
        private int _portNumber = Definition.WorkflowServicePort;
        private string _pcName = null;
        /// <summary>
        /// _duration is the polling time sent to devices and changes on ServerInfo commands from
        /// the named pipe; _durationInterval is how many seconds the polling thread waits between
        /// rounds.
        /// </summary>
        private int _duration = Definition.WorkflowPollingTime;
        private int _durationInterval = Definition.WorkflowPollingIntervalTime;
        /// <summary>
        /// Template for every device: PortNumber and Duration are shared, and IPAddress is replaced
        /// per device on a copy in UpdateServerInformation.
        /// </summary>
        private ServerInfo _serverInfo;
        private AppControlNamedPipeServer _internalAppControlServiceServer = null;
        private WakeupReceiveServer _wakeupReceiver = null;

        public NetworkDeviceController(int portNumber)
        {
            this._portNumber = portNumber;
            // The manager, setter and logger come from DIContainer, so they must be registered
            // before this constructor runs.
            connectionInfoManager = DIContainer.GetInstance<IConnectionInfoManager>();
            serverInfoSetter = DIContainer.GetInstance<IServerInfoSetter>();
            logger = DIContainer.GetInstance<ILogger>();
            // GetSameNetworkPCAddress gets no target here, so IPAddress.Parse(null) throws inside
            // it and both fallbacks return null; the template's IPAddress therefore starts as null
            // and each device receives its own address from UpdateServerInformation.
            _serverInfo = new ServerInfo()
            {
                IPAddress = GetSameNetworkPCAddress(),
                PortNumber = _portNumber,
                Duration = _duration
            };
        }

        /// <summary>
        /// Add Network Device Information
        /// </summary>
        /// <param name="info">Network Device Information</param>
        public void AddDevice(NetworkConnectionInformation info)
        {
            // Server info is sent before the duplicate check, so an already listed device is still
            // told the current address, port and duration; only a new ID is stored.
            UpdateServerInformation(info);
            lock (_lockObj)
            {
                foreach (var v in _connections)
                {
                    // IDs compare case-insensitively, so "ABC" and "abc" count as one device.
                    if (String.Equals(v.ID, info.ID, StringComparison.InvariantCultureIgnoreCase)) return;
                }
                _connections.Add(info);
                // Called inside the lock, so concurrent adds and removes reach the stored list one
                // at a time and in the same order as the in-memory list.
                connectionInfoManager.AddConnectionInformation(info);
            }
        }

        /// <summary>
        /// Remove Network Device Information
        /// </summary>
        /// <param name="info">Network Device Information</param>
        public void RemoveDevice(NetworkConnectionInformation info)
        {
            lock (_lockObj)
            {
                // Only the first entry with a matching ID is removed; breaking right after
                // RemoveAt keeps the loop from indexing past the shortened list.
                int count = _connections.Count;
                for (int i = 0; i < count; i++)
                {
                    if (String.Equals(_connections[i].ID, info.ID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _connections.RemoveAt(i);
                        break;
                    }
                }
                // The stored list is asked to remove the device even when no in-memory entry
                // matched.
                connectionInfoManager.RemoveConnectionInformation(info);
            }
        }

        /// <summary>
        /// Start Controller
        /// </summary>
        public void StartController()
        {
            // Each part is created only when its field is null, so a second call while started
            // does nothing, and StopController followed by StartController builds fresh instances.
            if (!_controllerStarted)
            {
                if (_networkDeviceServer == null)
                {
                    var workflowAppControlPluginForNetworkDevice = new WorkflowAppControlPluginForNetworkDevice();
                    _networkDeviceServer = new NetworkCommandServiceServer(_portNumber);
                    // This plugin forwards list and button workflow requests as their Server
                    // command kinds.
                    _networkDeviceServer.RegisterServicePlugin(Definition.DeviceServicePluginNumber, workflowAppControlPluginForNetworkDevice);
                    _networkDeviceServer.StartServer();
                }
                if (_internalAppControlServiceServer == null)
                {
                    var workflowAppControlPluginForNamedPipe = new WorkflowAppControlPluginForNamedPipe();
                    // Handlers are attached before StartServer, so register, unregister and
                    // server-info commands are handled from the first request.
                    workflowAppControlPluginForNamedPipe.DeviceRegistered += Plugin_DeviceRegistered;
                    workflowAppControlPluginForNamedPipe.DeviceUnregistered += Plugin_DeviceUnregistered;
                    workflowAppControlPluginForNamedPipe.ServerInfoChanged += Plugin_ServerInfoChanged;
                    _internalAppControlServiceServer = new AppControlNamedPipeServer(Definition.AppControlPipeName);
                    _internalAppControlServiceServer.RegisterServicePlugin(Definition.DeviceServicePluginNumber, workflowAppControlPluginForNamedPipe);
                    _internalAppControlServiceServer.StartServer();
                }
                if (_networkDeviceControllerThread == null)
                {
                    // Set before the thread starts; the worker loop leaves as soon as it sees it
                    // false.
                    _inProcessing = true;
                    _networkDeviceControllerThread = new Thread(ManageNetworkDeviceList);
                    _networkDeviceControllerThread.Start();
                }
                if(_wakeupReceiver == null)
                {
                    // WakeupReceiveServer binds its UDP port in its constructor, so this line
                    // throws if another socket already holds that port.
                    _wakeupReceiver = new WakeupReceiveServer();
                    _wakeupReceiver.WakeupInformationReceived += WakeupReceiver_WakeupInformationReceived;
                    _wakeupReceiver.StartServer();
                }
                _controllerStarted = true;
            }
        }

        /// <summary>
        /// Stop Controller
        /// </summary>
        public void StopController()
        {
            // Stops the parts in the same order StartController created them and nulls each field,
            // so a later StartController recreates them.
            if (_controllerStarted)
            {
                if (_networkDeviceServer != null)
                {
                    _networkDeviceServer.StopServer();
                    _networkDeviceServer = null;
                }
                if (_internalAppControlServiceServer != null)
                {
                    _internalAppControlServiceServer.StopServer();
                    _internalAppControlServiceServer = null;
                }
                if (_networkDeviceControllerThread != null)
                {
                    // Clearing the flag ends the worker's one-second sleep steps; Join then blocks
                    // until any round of sends in progress finishes, so stopping can take about a
                    // second plus the time of those sends.
                    _inProcessing = false;
                    _networkDeviceControllerThread.Join();
                    _networkDeviceControllerThread = null;
                }
                if(_wakeupReceiver != null)
                {
                    _wakeupReceiver.StopServer();
                    _wakeupReceiver = null;
                }
                _controllerStarted = false;
            }
        }

        #region private method
        /// <summary>
        /// Processing to manage network device list
        /// </summary>
        private void ManageNetworkDeviceList()
        {
            // An exception that escapes here, such as from loading the saved list, is logged and
            // ends the thread; failures of single sends are caught in UpdateServerInformation and
            // do not stop the loop.
            try
            {
                // Replaces the list under the lock; a device added before this load is already
                // in the saved list, so it is loaded with the rest.
                lock (_lockObj)
                {
                    _connections = connectionInfoManager.LoadConnectionInformation();
                }
                while (_inProcessing)
                {
                    List<NetworkConnectionInformation> resourceLists = null;
                    lock (_lockObj)
                    {
                        // Copying under the lock lets the per-device sends run without holding
                        // _lockObj, so AddDevice, RemoveDevice and wake-up handling are not held
                        // up by them.
                        resourceLists = new List<NetworkConnectionInformation>(_connections);
                    }
                    foreach (var info in resourceLists)
                    {
                        UpdateServerInformation(info);
                    }
                    // Waits _durationInterval seconds in one-second steps so a stop request is
                    // seen within about a second; e.g. with 30 it sleeps up to 30 times, checking
                    // _inProcessing before each.
                    for (int i = _durationInterval; i > 0 && _inProcessing; i--)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.OutputLog(ex.Message, nameof(ManageNetworkDeviceList));
            }
        }

        /// <summary>
        /// Method that is called when a wake-up target device packet is received
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Packet info</param>
        private void WakeupReceiver_WakeupInformationReceived(object sender, WakeupReceiveServer.WakeupInformationReceivedEventArgs e)
        {
            // Runs on the wake-up listener's thread; packets without wake-up info are ignored.
            if (e.WakeupInfo != null)
            {
                lock (_lockObj)
                {
                    int count = _connections.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Matches when the lowercased device ID contains the lowercased MAC text,
                        // which WakeupReceiveServer formats as twelve hex digits with no
                        // separators; e.g. an ID ending in 0011aabbccdd matches MAC 0011AABBCCDD.
                        string id = _connections[i].ID.ToLower();
                        string mac = e.WakeupInfo.MACAddress.ToLower();
                        if (id.Contains(mac))
                        {
                            // Overwrites the device's stored IP with the packet's sender address,
                            // resends server info to it while still holding the lock, and stops at
                            // the first match.
                            _connections[i].IPAddress = e.WakeupInfo.IPAddress;
                            UpdateServerInformation(_connections[i]);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Network device server information update
        /// </summary>
        /// <param name="info">Network device connection informaion</param>
        private void UpdateServerInformation(NetworkConnectionInformation info)
        {
            try
            {
                // Works on a copy so the per-device IP never lands in _serverInfo, which every
                // device shares.
                var serverInfo = new ServerInfo(_serverInfo);
                serverInfo.IPAddress = GetSameNetworkPCAddress(info.IPAddress);
                // Exceptions from the address lookup or the send are logged and swallowed, so one
                // unreachable device does not stop the polling loop or AddDevice.
                serverInfoSetter.SetServerInformation(info, serverInfo);
            }
            catch (Exception ex)
            {
                logger.OutputLog(ex.Message, nameof(UpdateServerInformation));
            }
        }

        /// <summary>
        /// Server Information change notification
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Server Information</param>
        private void Plugin_ServerInfoChanged(object sender, WorkflowAppControlPluginForNamedPipe.ServerInfoChangedEventArgs e)
        {
            // PCName is only kept; the new Duration also goes into the template, so every later
            // sending to the devices carries it.
            _pcName = e.Info.PCName;
            _duration = e.Info.Duration;
            _serverInfo.Duration = _duration;
        }

        /// <summary>
        /// Device registration notification
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Registered Device Information</param>
        private void Plugin_DeviceRegistered(object sender, WorkflowAppControlPluginForNamedPipe.DeviceRegisteredEventArgs e)
        {
            AddDevice(e.DeviceInfo);
        }

        /// <summary>
        /// Notify device unregistration
        /// </summary>
        /// <param name="sender">Generator</param>
        /// <param name="e">Unregistered device Information</param>
        private void Plugin_DeviceUnregistered(object sender, WorkflowAppControlPluginForNamedPipe.DeviceUnregisteredEventArgs e)
        {
            RemoveDevice(e.DeviceInfo);
        }

        /// <summary>
        /// Local IP address is
        /// </summary>
        /// <returns>IP address</returns>
        private string GetLocalIPAddress(string baseIP = null)
        {
            try
            {
                var list = new Dictionary<IPAddress, int>();
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                logger.OutputLog($"Host.AddressList.Length: {host?.AddressList?.Length}", nameof(GetLocalIPAddress));
                var index = 0;
                foreach (IPAddress ip in host.AddressList)
                {
                    logger.OutputLog($"Host.AddressList[{index++}]: {ip.ToString()}", nameof(GetLocalIPAddress));
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string targetIP = ip.ToString();
                        if (!String.IsNullOrEmpty(baseIP))
                        {
                             int same = 0;
                            var targetIPs = baseIP.Split('.');
                            var ips = targetIP.Split('.');
                            int count = targetIPs.Count();
                            for (int i = 0; i < count; i++)
                            {
                                if (String.Equals(targetIPs[i], ips[i])) same++;
                            }

                            // Addresses with zero matching parts never become candidates.
                            if (same != 0)
                            {
                                list.Add(ip, same);
                            }
                        }
                    }
                }
                if (list.Count > 0)
                {
                    IPAddress addr = null;
                    int most = 0;
                    foreach (KeyValuePair<IPAddress, int> pair in list)
                    {
                        // Strictly greater, so on a tie the pair enumerated first is kept.
                        if (most < pair.Value)
                        {
                            most = pair.Value;
                            addr = pair.Key;
                        }
                    }
                    if (addr != null)
                    {
                        return addr.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                logger.OutputLog(e.ToString(), nameof(GetLocalIPAddress));
            }
            return null;
        }

        /// <summary>
        /// Local IP address is(using socket)
        /// </summary>
        /// <returns>IP address</returns>
        private string GetLocalIPAddressByCreatingSocket(string baseIP = null)
        {
            // Without a target there is nothing to route to, so null is returned.
            if (baseIP == null) return null;
            try
            {
                // Connecting a UDP socket sends no packet; it only makes the OS choose the local
                // address it would route to baseIP, which LocalEndPoint then reports.
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    var ep = new IPEndPoint(IPAddress.Parse(baseIP), 56789);
                    sock.Connect(ep);
                    var ipAddress = (sock.LocalEndPoint as IPEndPoint)?.Address?.ToString();
                    logger.OutputLog("Local IP address by socket: " + ipAddress, nameof(GetLocalIPAddressByCreatingSocket));
                    sock.Close();
                    return ipAddress;
                }
            }
            catch (Exception e)
            {
                logger.OutputLog(e.ToString(), nameof(GetLocalIPAddressByCreatingSocket));
            }
            return null;
        }

        /// <summary>
        /// Local IP address of the same domain
        /// </summary>
        public string GetSameNetworkPCAddress(string targetDeviceIP = null)
        {
            // Use the mask of the target device
            try
            {
                IPAddress targetIP = IPAddress.Parse(targetDeviceIP);
                foreach (NetworkInterface info in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties prop = info.GetIPProperties();
                    if (prop != null)
                    {
                        // Interfaces that report no DHCP server are skipped, so a statically
                        // configured adapter can only be found through the fallbacks.
                        if (prop.DhcpServerAddresses != null && prop.DhcpServerAddresses.Count > 0)
                        {
                            foreach (UnicastIPAddressInformation addrInfo in prop.UnicastAddresses)
                            {
                                if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addrInfo.Address))
                                {
                                    if (IsSameInSubnet(targetIP, addrInfo.Address, addrInfo.IPv4Mask))
                                    {
                                        return addrInfo.Address.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.OutputLog(ex.Message, nameof(GetSameNetworkPCAddress));
            }
            // Fallbacks in order: the best part-by-part match among host addresses, then the
            // address the OS would route through; null when both fail.
            return GetLocalIPAddress(targetDeviceIP) ?? GetLocalIPAddressByCreatingSocket(targetDeviceIP);
        }

        /// <summary>
        /// Same network is
        /// </summary>
        /// <param name="ip1">Sender address</param>
        /// <param name="ip2">Destination address from sender</param>
        /// <param name="subnetMask">Subnet to check</param>
        private static bool IsSameInSubnet(IPAddress ip1, IPAddress ip2, IPAddress subnetMask)
        {
            byte[] bytes1 = ip1.GetAddressBytes();
            byte[] bytes2 = ip2.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();

            // An IPv6 target against an IPv4 mask fails here; GetSameNetworkPCAddress's handler
            // catches the throw, which ends its interface scan and moves on to the fallbacks.
            if (bytes1.Length != maskBytes.Length || bytes2.Length != maskBytes.Length)
                throw new ArgumentException("Length of ip address and subnet mask dont match");

            for (int i = 0; i < maskBytes.Length; i++)
            {
                byte adr1 = (byte)(bytes1[i] | (maskBytes[i] ^ 0xff));
                byte adr2 = (byte)(bytes2[i] | (maskBytes[i] ^ 0xff));
                if (adr1 != adr2) return false;
            }
            return true;
        }
        #endregion //private method
    }
}
