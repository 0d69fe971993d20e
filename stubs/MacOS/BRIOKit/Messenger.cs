// Stand-in for the devices behind the USB device library (libBRIOKit.dylib). The native shim of
// that name hands every objc_msgSend here; each argument is read at the width its selector
// declares. The devices are the subfolders of the folder named by BRIOKIT_DEVICES (see
// SimulatedDevice).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace BRIOKitStandIn
{
    internal static unsafe class Messenger
    {
        // Native status codes (IOKit's IOReturn values).
        internal const int Success = 0;
        internal const int GeneralError = unchecked((int)0xe00002bc);
        internal const int NoDevice = unchecked((int)0xe00002c0);
        internal const int ExclusiveAccess = unchecked((int)0xe00002c5);
        internal const int NotOpen = unchecked((int)0xe00002cd);
        internal const int Timeout = unchecked((int)0xe00002d6);

        [DllImport("libBRIOKit.dylib")]
        private static extern void briokit_set_handler(delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint> handler);

        [DllImport("libBRIOKit.dylib")]
        private static extern nint objc_getClass(string name);

        private static readonly Dictionary<nint, string> classes = new Dictionary<nint, string>();

        internal static void Attach()
        {
            try
            {
                foreach (var name in new[] { "BRUSBPrintService", "BRUSBScanService", "BRUSBWorkflowService" })
                {
                    classes[objc_getClass(name)] = name;
                }
                briokit_set_handler(&Send);
            }
            catch (DllNotFoundException)
            {
                // A program that does not use the USB device library.
            }
        }

        [UnmanagedCallersOnly]
        private static nint Send(nint receiver, nint selector, nint a1, nint a2, nint a3, nint a4)
        {
            try
            {
                return Dispatch(receiver, Selector.GetName(selector), a1, a2, a3, a4);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static nint Dispatch(nint receiver, string selector, nint a1, nint a2, nint a3, nint a4)
        {
            var device = Runtime.GetNSObject(a1) as SimulatedDevice;
            var service = Runtime.GetNSObject(receiver) as ServiceObject;
            switch (selector)
            {
                case "enumerateDevicesWithNeedsPipes:shouldDeviceOpen:":
                    return Devices((d) => true);
                case "enumerateDevicesWithVendors:needsPipes:shouldDeviceOpen:":
                    var vendors = ((NSArray)Runtime.GetNSObject(a1)).Items.Select((v) => ((NSNumber)v).Int32Value).ToList();
                    return Devices((d) => vendors.Contains(d.Number("vendorId")));
                case "deviceWithVendorId:productId:needsPipes:shouldDeviceOpen:":
                    return Devices((d) => d.Number("vendorId") == (ushort)a1 && d.Number("productId") == (ushort)a2);
                case "deviceExistsWithVendorId:productId:serialNumber:":
                    var serial = Marshal.PtrToStringUTF8(a3);
                    return SimulatedDevice.All().Any((d) => d.Number("vendorId") == (ushort)a1 && d.Number("productId") == (ushort)a2 && (serial == null || serial == d["serialNumber"]?.ToString())) ? 1 : 0;
                case "errorCode:":
                    return ErrorCode((int)a1);
                case "deviceHasHttpOverUSB:":
                    return device.Number("hasHttpOverUSB");
                case "deviceHasPrinter:":
                    return device.Number("hasPrinter");
                case "deviceHasScanner:":
                    return device.Number("hasScanner");
                case "deviceHasWorkflow:":
                    return device.Number("hasWorkflow");
                case "deviceHasButtonRegistration:":
                    return device.Number("buttonRegistration");
                case "getDeviceWorkflowStatus:status:":
                    if (!device.Attached)
                    {
                        return 0;
                    }
                    *(uint*)a2 = device.WorkflowRequestPending ? 1u : 0u;
                    return 1;
                case "putWorkflowServiceStatus:status:":
                    if (!device.Attached)
                    {
                        return 0;
                    }
                    device.WriteServiceStatus((uint)a2 == 1 ? "Working" : "None");
                    return 1;
                case "readExtraInfoFromDevice:":
                    return ((SimulatedDevice)Runtime.GetNSObject(receiver)).Attached ? Success : NoDevice;
                case "refresh":
                    return ((SimulatedDevice)Runtime.GetNSObject(receiver)).Attached ? 1 : 0;
                case "alloc":
                    return new ServiceObject(classes[receiver]).Handle;
                case "init":
                    return receiver;
                case "initWithDevice:":
                    service.Device = device;
                    return receiver;
                case "open":
                    return service.Open();
                case "close":
                    return service.Close();
                case "read:size:retryCount:interval:":
                    return service.Read((byte*)a1, (uint*)a2, (uint)a3, (uint)a4);
                case "write:size:":
                    return service.Write((byte*)a1, (uint)a2);
                // An unknown selector gives 0 in this stub, unlike the Objective-C runtime, which
                // raises an unrecognized-selector exception.
                default:
                    return 0;
            }
        }

        private static nint Devices(Func<SimulatedDevice, bool> match)
        {
            return NSArray.FromNSObjects(SimulatedDevice.All().Where(match).ToArray()).Handle;
        }

        /// <summary>
        /// BRIOKitErrorCode of a native status: Success, GeneralError, NotOpen, ExclusiveAccess or
        /// Timeout.
        /// </summary>
        private static nint ErrorCode(int raw)
        {
            switch (raw)
            {
                case Success:
                    return 0;
                case NotOpen:
                    return 2;
                case ExclusiveAccess:
                    return 3;
                case Timeout:
                    return 4;
                default:
                    return 1;
            }
        }
    }
}
