using System;
using USBAppControlService.Interface;
using AppControl.Interface;
using System.Collections.Generic;
using System.Linq;

namespace USBAppControlService.Mac.Impl
{
    /// <summary>
    /// Caches devices that were looked up for workflow requests, so later queries reuse and refresh
    /// the same handle. All access to the cache happens under lockobj.
    /// </summary>
    public class USBDeviceManager : IUSBDeviceManager
    {
        readonly ILogger logger;
        private readonly List<Norvirex.IO.MacBrUSB> deviceList = new List<Norvirex.IO.MacBrUSB>();
        private readonly Object lockobj = new Object();

        public USBDeviceManager()
        {
            logger = AppControl.DIContainer.GetInstance<ILogger>();

        }
        public bool IsWorkflowFunctionSupported(int vendorID, int productID, string serial)
        {
            try
            {
                // The lookup matches vendor and product IDs and the serial, so only that unit
                // answers.
                using (Norvirex.IO.MacBrUSB brdev = Norvirex.IO.MacBrUSB.GetUSBDevice((UInt16)vendorID, (UInt16)productID, serial, false, false))
                {
                    if (brdev == null)
                    {
                        return false;
                    }
                    return brdev.HasWorkflow;
                }
            }
            catch (Exception exception)
            {
                logger.OutputLog(exception.ToString());
            }
            return false;
        }

        public bool FindDevice(int vendorID, int productID, string serial)
        {
            // Like the other queries, this one passes the serial, so it matches one specific unit.
            return Norvirex.IO.MacBrUSB.DeviceExists((UInt16)vendorID, (UInt16)productID, serial);
        }

        public bool IsWorkflowFunctionRequested(int vendorID, int productID, string serial)
        {
            Norvirex.IO.MacBrUSB findDevice = null;
            Norvirex.IO.MacBrUSB.MacBrUSBDeviceWorkflowStatus workflowStatus;
            lock (lockobj)
            {
                // A cache miss opens the device with the requested vendor, product and serial and
                // adds it to the cache, so the next call finds it there.
                findDevice = GetDevice(vendorID, productID, serial);
                if (findDevice == null)
                {
                    findDevice = Norvirex.IO.MacBrUSB.GetUSBDevice((UInt16)vendorID, (UInt16)productID, serial, false, false);
                    if (findDevice != null)
                    {
                        deviceList.Add(findDevice);
                    }
                }
            }

            if (findDevice == null)
            {
                return false;
            }
            // Refresh runs outside the lock. A handle that fails to refresh is taken out of the
            // cache and released, so the next call opens the device again.
            if (!findDevice.Refresh())
            {
                lock (lockobj)
                {
                    deviceList.Remove(findDevice);
                }
                findDevice.Dispose();
                return false;
            }
            findDevice.GetDeviceWorkflowStatus(out workflowStatus);
            // Only the kRunning status counts as a request; every other status returns false.
            switch (workflowStatus)
            {
                case Norvirex.IO.MacBrUSB.MacBrUSBDeviceWorkflowStatus.kRunning:
                    break;
                default:
                    return false;
            }
            return true;
        }

        private Norvirex.IO.MacBrUSB GetDevice(int vendorID, int productID, string serial)
        {
            // A cached device without a SerialNumber matches a null serial argument.
            return deviceList.FirstOrDefault((device) => device.VendorId == vendorID && device.ProductId == productID && string.Equals(device.SerialNumber, serial));

        }

        public bool IsButtonWorkflowFunctionSupported(int vendorID, int productID, string serial)
        {
            // The handle is disposed after each call, unlike the cached handles used for workflow
            // requests.
            using(Norvirex.IO.MacBrUSB brdev = Norvirex.IO.MacBrUSB.GetUSBDevice((UInt16)vendorID, (UInt16)productID, serial, false, false))
            {
                if (brdev == null)
                {
                    return false;
                }
                return brdev?.HasButtonRegistration > 0 ;
            }
        }

    }
}
