namespace Norvirex.Common.DeviceControl
{
    /// <summary>
    /// The device MIB objects and the Phoenix endpoint, in one place.
    /// </summary>
    public static class BrMibDefinition
    {
        /// <summary> SNMP community of gets and sets </summary>
        public const string Community = "public";

        /// <summary> PC application workflow information (OCTET STRING, settable) </summary>
        public const string PCAppWorkflowInfo = "1.3.6.1.4.1.59999.2.4.3.1.25.0";

        /// <summary> Phoenix capability table: type and status columns (INTEGER) </summary>
        public const string PhoenixCapabilityType = "1.3.6.1.4.1.59999.2.4.3.1.26.1.2";
        public const string PhoenixCapabilityStatus = "1.3.6.1.4.1.59999.2.4.3.1.26.1.3";

        /// <summary> Path of the Phoenix MIB endpoint (HTTPS) </summary>
        public const string PhoenixMibPath = "/phoenix/mib";
    }
}
