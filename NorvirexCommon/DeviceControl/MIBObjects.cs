using System.Collections.Generic;
using System.Linq;
using Norvirex.Common;

namespace Norvirex.Common.DeviceControl
{
    /// <summary>
    /// The OID of a MIB object, as written.
    /// </summary>
    public class MibOID
    {
        public MibOID(string original)
        {
            Original = original;
        }

        public string Original { get; }
    }

    /// <summary>
    /// A MIB object that BrOIDSetter sets.
    /// </summary>
    public abstract class MIBSetObject
    {
        protected MIBSetObject(string oid)
        {
            Mib = new MibOID(oid);
        }

        public MibOID Mib { get; }

        public BrOIDSetter.FunctionState State { get; internal set; }

        internal bool Evaluated;

        internal abstract object Value { get; }

        /// <summary>
        /// True once the device has answered the set.
        /// </summary>
        public bool IsEvaluated()
        {
            return Evaluated;
        }
    }

    /// <summary>
    /// A MIB table column of integers that BrOID reads.
    /// </summary>
    public abstract class MIBQueryObject
    {
        protected MIBQueryObject(string oid)
        {
            Oid = oid;
        }

        internal string Oid { get; }

        internal List<object> Values;

        /// <summary>
        /// The column's values in row order; null before the device has answered.
        /// </summary>
        public List<int> GetValue()
        {
            return Values?.Select((v) => (int)(long)v).ToList();
        }
    }

    public class OID_PCAppWorkflowInfo : MIBSetObject
    {
        private readonly byte[] value;

        public OID_PCAppWorkflowInfo(string value, BrCharacterSet characterSet) : base(BrMibDefinition.PCAppWorkflowInfo)
        {
            this.value = characterSet.GetEncoding().GetBytes(value);
        }

        internal override object Value => value;
    }

    public class OID_PhoenixCapabilityType : MIBQueryObject
    {
        public OID_PhoenixCapabilityType() : base(BrMibDefinition.PhoenixCapabilityType)
        {
        }
    }

    public class OID_PhoenixCapabilityStatus : MIBQueryObject
    {
        public OID_PhoenixCapabilityStatus() : base(BrMibDefinition.PhoenixCapabilityStatus)
        {
        }
    }
}
