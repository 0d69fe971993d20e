using System.Collections.Generic;
using System.Linq;
using Norvirex.Connection.Network;

namespace Norvirex.Common.DeviceControl
{
    /// <summary>
    /// Reads MIB table columns from a device.
    /// </summary>
    public class BrOID
    {
        private readonly BrNetworkSnmpClient client;

        public BrOID(BrNetworkSnmpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Walks the columns in step with get-next: each request asks for the next row of every
        /// column, so the values of one row arrive together. A column ends when the device answers
        /// with an OID outside it; all end when the device does not answer.
        /// </summary>
        public void EvaluateOIDs(List<MIBQueryObject> objects, int timeout, int tryCount)
        {
            var walking = objects.ToDictionary((o) => o, (o) => o.Oid);
            var values = objects.ToDictionary((o) => o, (o) => new List<object>());
            while (walking.Count > 0)
            {
                var columns = walking.Keys.ToList();
                var response = client.Request(SnmpPdu.GetNextRequest, columns.Select((c) => new KeyValuePair<string, object>(walking[c], null)).ToList(), timeout, tryCount);
                if (response == null)
                {
                    return;
                }
                for (int i = 0; i < columns.Count; i++)
                {
                    var next = response.ErrorStatus == 0 && i < response.VarBinds.Count ? response.VarBinds[i] : default;
                    if (next.Key == null || !next.Key.StartsWith(columns[i].Oid + "."))
                    {
                        walking.Remove(columns[i]);
                        columns[i].Values = values[columns[i]];
                        continue;
                    }
                    walking[columns[i]] = next.Key;
                    values[columns[i]].Add(next.Value);
                }
            }
        }
    }
}
