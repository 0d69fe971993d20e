/*
 * Reports the workflow service as running or stopped to one USB device, found by vendor ID,
 * product ID and serial, without keeping a connection between calls. Each call opens the device,
 * writes one status and returns its result.
 */
using AppControl.Extension.Interface;

namespace AppControl.Extension.Mac.Impl
{
    public class USBWorkflowSocket : IUSBWorkflowSocket
    {
        public bool NotifyServiceStatusStart(int vendorID, int productID, string serial)
        {
            // Opens the device with this serial just long enough to send the status, then
            // releases it.
            using (var dev = Norvirex.IO.MacBrUSB.GetUSBDevice((ushort)vendorID, (ushort)productID, serial, false, true))
            {
                // A device that cannot be found gives false instead of an exception.
                return dev != null ? dev.PutWorkflowServiceStatus(Norvirex.IO.MacBrUSB.MacBrUSBWorkflowServiceStatus.Running) : false;
            }
        }

        /// <summary>
        /// Mirrors NotifyServiceStatusStart but sends Stopped.
        /// </summary>
        public bool NotifyServiceStatusStop(int vendorID, int productID, string serial)
        {
            using (var dev = Norvirex.IO.MacBrUSB.GetUSBDevice((ushort)vendorID, (ushort)productID, serial, false, true))
            {
                return dev != null ? dev.PutWorkflowServiceStatus(Norvirex.IO.MacBrUSB.MacBrUSBWorkflowServiceStatus.Stopped) : false;
            }
        }

        public USBWorkflowSocket()
        {
        }
    }
}
