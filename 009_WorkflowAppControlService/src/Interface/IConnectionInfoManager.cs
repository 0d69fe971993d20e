/*
 * Persists the device connection list: NetworkDeviceController loads it when its polling thread
 * starts, then adds or removes single entries as devices register or unregister.
 */
using System.Collections.Generic;
using WorkflowCommand.Common;

namespace WorkflowAppControlService.Interface
{
    public interface IConnectionInfoManager
    {
        List<NetworkConnectionInformation> LoadConnectionInformation();
        void SaveConnectionInformation(List<NetworkConnectionInformation> lists);
        void AddConnectionInformation(NetworkConnectionInformation addDevice);
        void RemoveConnectionInformation(NetworkConnectionInformation removeDevice);
    }
}
