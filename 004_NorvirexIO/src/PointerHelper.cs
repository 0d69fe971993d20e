/*
 * Turns native device objects returned by BRIOKit into managed BRUSBDevice trees by reading them
 * through key-value coding. PointerToUsbDeviceArray maps each element of a native array through
 * PointerToUsbDevice, which reads the device's scalar properties and then descends into its
 * extraInfo object and interfaces array; each interface in turn descends into its pipes. Numeric
 * properties are read as invariant-culture text and parsed with Convert, so a value outside the
 * target type's range throws. Each wrapper keeps the native handle it was built from, so later
 * messages can reach the same object.
 */
using System;
using System.Globalization;
using Foundation;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// Pointer helper.
    /// </summary>
    public static class PointerHelper
    {
        /// <summary>
        /// Pointers to BRUSBDevice instances.
        /// </summary>
        /// <returns>The BRUSBDevice instances.</returns>
        /// <param name="dev">Pointer to USBDevice.</param>
        public static BRUSBDevice[] PointerToUsbDeviceArray(nint dev)
        {
            return NSArray.ArrayFromHandle(dev, p => PointerToUsbDevice(p));
        }

        /// <summary>
        /// Pointers to BRUSBDevice instances.
        /// </summary>
        /// <returns>The BRUSBDevice instances.</returns>
        /// <param name="dev">Pointer to USBDevice.</param>
        public static BRUSBDevice PointerToUsbDevice(nint dev)
        {
            // A zero or unresolvable handle yields null here, which is rejected just below instead
            // of failing later on the first property read.
            var nsDevice = Runtime.GetNSObject(dev);
            if (nsDevice == null)
            {
                throw new ArgumentException("Invalid usb device pointer.");
            }

            // The property object's text is parsed back to a number; for example, a value that
            // prints as 1234 becomes 1234, while anything above 65535 makes Convert.ToUInt16 throw
            // OverflowException.
            UInt16 vendorId = Convert.ToUInt16(GetPropertyValues(nsDevice, "vendorId").ToString(), NumberFormatInfo.InvariantInfo);
            UInt16 productId = Convert.ToUInt16(GetPropertyValues(nsDevice, "productId").ToString(), NumberFormatInfo.InvariantInfo);
            UInt32 locationId = Convert.ToUInt32(GetPropertyValues(nsDevice, "locationId").ToString(), NumberFormatInfo.InvariantInfo);
            // A missing serial number gives a null SerialNumber.
            string serialNumber = GetPropertyValues(nsDevice, "serialNumber")?.ToString();
            string productName = GetPropertyValues(nsDevice, "productName").ToString();
            string vendorName = GetPropertyValues(nsDevice, "vendorName").ToString();

            // Kept as an NSObject and converted after the interfaces, because PointerToExtraInfo
            // handles the null case itself.
            var extraInfo = GetPropertyValues(nsDevice, "extraInfo");

            // Each element handle of the interfaces array is turned into a BRUSBInterface, which
            // also builds that interface's pipes.
            var interfaces = NSArray.ArrayFromHandle(GetPropertyValues(nsDevice, "interfaces").Handle, i => PointerToInterface(i));

            // The original native pointer becomes Handle, which BRIOKitService and the service
            // constructors later pass back to native code.
            return new BRUSBDevice(dev)
            {
                VendorId = vendorId,
                ProductId = productId,
                LocationId = locationId,
                ProductName = productName,
                SerialNumber = serialNumber,
                VendorName = vendorName,
                ExtraInfo = PointerToExtraInfo(extraInfo),
                Interfaces = interfaces
            };
        }

        /// <summary>
        /// Pointers to BRUSBDeviceExtraInfo instances.
        /// </summary>
        /// <returns>The BRUSBDeviceExtraInfo instances.</returns>
        /// <param name="extraInfo">Extra info.</param>
        public static BRUSBDeviceExtraInfo PointerToExtraInfo(NSObject extraInfo)
        {
            if (extraInfo == null)
            {
                return null;
            }

            // Parsing errors from Convert are thrown here directly, not wrapped by
            // GetPropertyValues, because they occur after the read has returned.
            int msVendorCode = Convert.ToInt32(GetPropertyValues(extraInfo, "msVendorCode").ToString(), NumberFormatInfo.InvariantInfo);

            string deviceId = GetPropertyValues(extraInfo, "deviceId").ToString();

            // The value must be an NSMutableDictionary; any other type makes this cast throw
            // InvalidCastException.
            var deviceIdDictionary = (NSMutableDictionary)GetPropertyValues(extraInfo, "deviceIdDictionary");

            NSDictionary<NSString, NSString> nsDeviceIdDictionary;

            // Values and Keys come from the same dictionary in matching order, so
            // FromObjectsAndKeys pairs each value with its own key in a new typed dictionary.
            var nSObjects = deviceIdDictionary.Values;

            var nSKeys = deviceIdDictionary.Keys;
            nsDeviceIdDictionary = NSDictionary<NSString, NSString>.FromObjectsAndKeys(nSObjects, nSKeys);

            // The wrapper keeps the native extraInfo handle alongside the values read from it.
            return new BRUSBDeviceExtraInfo(extraInfo.Handle)
            {
                MsVendorCode = msVendorCode,
                DeviceId = deviceId,
                DeviceIdDictionary = nsDeviceIdDictionary
            };
        }

        /// <summary>
        /// Pointers to BRUSBInterface instances.
        /// </summary>
        /// <returns>The BRUSBInterface instance.</returns>
        /// <param name="interfaceInfo">Interface info.</param>
        public static BRUSBInterface PointerToInterface(IntPtr interfaceInfo)
        {
            var nsInterface = Runtime.GetNSObject(interfaceInfo);
            if (nsInterface == null)
            {
                throw new ArgumentException("Invalid usb interface pointer.");
            }

            // Pipes are built first, so a bad pipe handle fails the whole interface before any
            // interface field is read.
            var pipes = NSArray.ArrayFromHandle(GetPropertyValues(nsInterface, "pipes").Handle, p => PointerToPipe(p));

            // Convert.ToByte accepts 0 to 255; a larger value throws OverflowException.
            Byte number = Convert.ToByte(GetPropertyValues(nsInterface, "number").ToString(), NumberFormatInfo.InvariantInfo);
            Byte endpointCount = Convert.ToByte(GetPropertyValues(nsInterface, "endpointCount").ToString(), NumberFormatInfo.InvariantInfo);
            Byte interfaceSubClass = Convert.ToByte(GetPropertyValues(nsInterface, "interfaceSubClass").ToString(), NumberFormatInfo.InvariantInfo);
            Byte interfaceClass = Convert.ToByte(GetPropertyValues(nsInterface, "interfaceClass").ToString(), NumberFormatInfo.InvariantInfo);

            return new BRUSBInterface(interfaceInfo)
            {
                Number = number,
                EndpointCount = endpointCount,
                InterfaceSubClass = interfaceSubClass,
                InterfaceClass = interfaceClass,
                Pipes = pipes
            };
        }

        /// <summary>
        /// Pointers to BRUSBPipe instances.
        /// </summary>
        /// <returns>The BRUSBPipe instances.</returns>
        /// <param name="pipe">Pipe.</param>
        public static BRUSBPipe PointerToPipe(IntPtr pipe)
        {
            var nsPipe = Runtime.GetNSObject(pipe);
            if (nsPipe == null)
            {
                throw new ArgumentException("Invalid usb pipe pointer.");
            }

            Byte direction = Convert.ToByte(GetPropertyValues(nsPipe, "direction").ToString(), NumberFormatInfo.InvariantInfo);
            Byte interval = Convert.ToByte(GetPropertyValues(nsPipe, "interval").ToString(), NumberFormatInfo.InvariantInfo);
            // MaxPacketSize is the only pipe field parsed as UInt16, allowing values up to 65535.
            UInt16 maxPacketSize = Convert.ToUInt16(GetPropertyValues(nsPipe, "maxPacketSize").ToString(), NumberFormatInfo.InvariantInfo);
            Byte number = Convert.ToByte(GetPropertyValues(nsPipe, "number").ToString(), NumberFormatInfo.InvariantInfo);
            Byte transferType = Convert.ToByte(GetPropertyValues(nsPipe, "transferType").ToString(), NumberFormatInfo.InvariantInfo);

            // Handle is set both by the constructor and by the initializer, to the same pipe
            // pointer.
            return new BRUSBPipe(pipe)
            {
                Handle = pipe,
                Direction = direction,
                Interval = interval,
                MaxPacketSize = maxPacketSize,
                Number = number,
                TransferType = transferType
            };
        }

        /// <summary>
        /// Every property read in this class passes through here, so one failing key path produces
        /// one consistent exception type.
        /// </summary>
        static NSObject GetPropertyValues(NSObject dev, string propertyPath)
        {
            try
            {
                // The NSString key is disposed once the lookup returns; the returned value does
                // not depend on it.
                using (var pathStr = new NSString(propertyPath))
                {
                    return dev.ValueForKeyPath(pathStr);
                }
            }
            catch (Exception e)
            {
                // The key path is added to the message and the original exception is kept as
                // InnerException, so the failing property can be identified.
                throw new ArgumentException("get property value from nsobject failed. property path:" + propertyPath, e);
            }
        }
    }
}
