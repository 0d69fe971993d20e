/*
 * Sends this PC's workflow server details (user, host:port, duration) to a device as one MIB
 * value. First, an SNMP query of the device's capability tables picks the transport. The value is
 * then posted through MIBviaPhoenixForMac when that capability is enabled, or written over SNMP
 * with BrOIDSetter otherwise. Both paths build the same OID_PCAppWorkflowInfo object. Every
 * failure, including exceptions, ends as a false result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppControl.Interface;
using WorkflowCommand.Common;
using WorkflowAppControlService.Interface;
using Norvirex.Common;
using Norvirex.Phoenix;
using Norvirex.Common.DeviceControl;
using static Norvirex.Common.DeviceControl.BrOIDSetter;
using static Norvirex.Common.DeviceControl.BrOID;

namespace WorkflowAppControlService.Impl
{
    /// <summary>
    /// Registered by type in SetUp, so a new instance gets its logger from the container when it is
    /// resolved.
    /// </summary>
    internal class ServerInfoSetter : IServerInfoSetter
    {
        #region const

        // Timeout milli second for snmp
        private const int TIMEOUT = 1000;

        // Communication try count for snmp
        private const int TRY_COUNT = 3;

        // Return value of success for snmp
        private const string MIB_STSCODE_OK = "0";

        // Const value to compare STATUS_PCAPPWORKFLOW_SUPPORT_TYPE
        private const int STATUS_TYPE_MIBSETVIAPHOENIX = 11;

        // Const value to compare STATUS_PCAPPWORKFLOW_ENABLE_TYPE
        private const int STATUS_ENABLED = 1;
        #endregion const

        #region field

        // Logger
        private readonly ILogger logger;

        #endregion field

        #region constructor

        public ServerInfoSetter()
        {
            // ILogger must already be registered in AppControl.DIContainer when this runs, or the
            // instance cannot be built.
            logger = AppControl.DIContainer.GetInstance<ILogger>();
        }

        #endregion constructor

        #region private method

        // Send server information by mib
        public bool SetServerInformation(NetworkConnectionInformation connectionInfo, ServerInfo serverInfo)
        {
            try
            {
                // Create workflow information command
                var pcName = connectionInfo.DisplayPCName ?? GetPCName();
                // With PC name "PC1", port 5000 and duration 60 this gives USER="PC1";HOST=<server
                // IP>:5000;DURATION=60. The same string is sent on either path.
                var information = string.Format("USER=\"{0}\";HOST={1}:{2};DURATION={3}"
                    , pcName, serverInfo.IPAddress, serverInfo.PortNumber, serverInfo.Duration);
                logger.OutputLog(information, nameof(SetServerInformation));

                // Send PCAppWorkflow MIB
                if (IsPhoenixSupport(connectionInfo))
                {
                    logger.OutputLog("Set workflow via phoenix", nameof(SetServerInformation));
                    using (var phClient = new MIBviaPhoenixForMac())
                    {
                        var request = new Request { Items = new List<Mib>() };
                        // The key is taken from the same OID object type the SNMP path uses, so
                        // both transports address the same MIB entry.
                        var PCAppWorkflowInfoKey = new OID_PCAppWorkflowInfo(information, BrCharacterSet.E_CHARACTERSET_7BITMS_ISO).Mib.Original;
                        request.Items.Add(new StringMib { Key = PCAppWorkflowInfoKey, value = information });
                        // Blocking on .Result makes this method synchronous; a failed request
                        // surfaces as an exception and is caught below.
                        var ret = phClient.PostMibAsync(connectionInfo.IPAddress, request).Result;

                        // The reply is matched by key. A missing item gives null and therefore
                        // false, and only the status "0" counts as success.
                        var result = ret.Items.FirstOrDefault(r => r.Key == PCAppWorkflowInfoKey);
                        return result?.Status == MIB_STSCODE_OK;
                    }
                }
                else
                {
                    logger.OutputLog("Set workflow via snmp", nameof(SetServerInformation));
                    using (var snmpClient = new Norvirex.Connection.Network.BrNetworkSnmpClient())
                    {
                        // A failed connect skips the write and falls through to return false.
                        if (snmpClient.Connect(connectionInfo.IPAddress))
                        {
                            var mibPCAppWorkflowInfo = new OID_PCAppWorkflowInfo(information, BrCharacterSet.E_CHARACTERSET_7BITMS_ISO);
                            var MIBObjects = new List<MIBSetObject> { mibPCAppWorkflowInfo };
                            var functionIDOIDs = new BrOIDSetter(snmpClient);
                            functionIDOIDs.UpdateOIDs(MIBObjects, TIMEOUT, TRY_COUNT);
                            // Success needs both an evaluated object and a Success state; anything
                            // else, such as a timeout after three tries, ends as false.
                            if (mibPCAppWorkflowInfo.IsEvaluated() && mibPCAppWorkflowInfo.State == BrOIDSetter.FunctionState.Success)
                            {
                                return true;
                            }
                        }
                    }
                }

                // Reached when SNMP connect fails or the SNMP set did not succeed.
                return false;
            }
            catch (Exception e)
            {
                // Exceptions are logged with their full text and never propagate to callers.
                logger.OutputLog(e.ToString(), nameof(SetServerInformation));
                return false;
            }
        }

        // Check PCAppWorkflow's STATUS_PCAPPWORKFLOW_SUPPORT_TYPE
        private bool IsPhoenixSupport(NetworkConnectionInformation connectionInfo)
        {
            try
            {
                using (var client = new Norvirex.Connection.Network.BrNetworkSnmpClient())
                {
                    // The two OIDs are read in one EvaluateOIDs call, and their results are
                    // parallel arrays: types[i] pairs with status[i].
                    var phoenixCapabilityType = new OID_PhoenixCapabilityType();
                    var phoenixCapabilityStatus = new OID_PhoenixCapabilityStatus();

                    if (client.Connect(connectionInfo.IPAddress))
                    {
                        var objects = new List<MIBQueryObject> { phoenixCapabilityType, phoenixCapabilityStatus };

                        var functionIDOIDs = new BrOID(client);
                        functionIDOIDs.EvaluateOIDs(objects, TIMEOUT, TRY_COUNT);

                        var types = phoenixCapabilityType?.GetValue()?.ToArray();
                        var status = phoenixCapabilityStatus?.GetValue()?.ToArray();
                        // Arrays of different lengths give false. When both are null, the lengths
                        // compare equal, but the loop condition is null and never true, so the
                        // result is still false.
                        if (types?.Length == status?.Length)
                        {
                            for (int i = 0; types?.Length > i; i++)
                            {
                                // For example, types [3, 11] with status [0, 1] match at index 1
                                // and return true; types [11] with status [0] return false.
                                if (types[i] == STATUS_TYPE_MIBSETVIAPHOENIX && status[i] == STATUS_ENABLED)
                                {
                                    return true;
                                }
                            }
                        }

                        return false;
                    }

                    return false;
                }
            }
            catch
            {
                // Any query error is treated as no support, which sends the caller down the SNMP
                // path.
                return false;
            }
        }

        /// <summary>
        /// Get PC name
        /// </summary>
        /// <returns>Name</returns>
        private static string GetPCName()
        {
            // Used only when the connection info carries no display name.
            return System.Environment.MachineName;
        }

        #endregion private method
    }
}
