using System.Collections.Generic;
using System.Linq;
using Norvirex.Connection.Network;

namespace Norvirex.Common.DeviceControl
{
    /// <summary>
    /// Sets MIB objects of a device.
    /// </summary>
    public class BrOIDSetter
    {
        /// <summary>
        /// Result of setting one object.
        /// </summary>
        public enum FunctionState
        {
            Success,
            Error
        }

        private readonly BrNetworkSnmpClient client;

        public BrOIDSetter(BrNetworkSnmpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Sets all objects in one request. When the device refuses it, the object it names (or
        /// every object, if it names none) gets Error; unanswered objects stay not evaluated.
        /// </summary>
        public void UpdateOIDs(List<MIBSetObject> objects, int timeout, int tryCount)
        {
            var response = client.Request(SnmpPdu.SetRequest, objects.Select((o) => new KeyValuePair<string, object>(o.Mib.Original, o.Value)).ToList(), timeout, tryCount);
            if (response == null)
            {
                return;
            }
            for (int i = 0; i < objects.Count; i++)
            {
                var refused = response.ErrorStatus != 0 && (response.ErrorIndex == 0 || response.ErrorIndex == i + 1);
                objects[i].State = refused ? FunctionState.Error : FunctionState.Success;
                objects[i].Evaluated = true;
            }
        }
    }
}
