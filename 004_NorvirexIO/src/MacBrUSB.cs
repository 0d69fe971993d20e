/*
 * Wraps one USB device from BRIOKit and opens a workflow service on it for reading and writing raw
 * bytes. GetUSBDevice finds the device, and CreateWorkflowConnection opens the service's interface
 * and hands it to a MacWorkflowUSBConnection. That connection's Read and Write pin the caller's
 * buffer for the native call and turn a failed native status into an exception through
 * ThrowIfFailed. The outer object also reads and sets the device's workflow status, mapping
 * between its own enums and the BRIOKit values.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Norvirex.Common.DeviceControl;

namespace Norvirex.IO
{
    /// <summary>
    /// One USB device found through BRIOKit, with its workflow service.
    /// </summary>
    public class MacBrUSB : IDisposable
    {
        /// <summary>
        /// Service status the host puts to the device.
        /// </summary>
        public enum MacBrUSBWorkflowServiceStatus
        {
            Running,
            Stopped
        }

        /// <summary>
        /// Workflow status of the device; kRunning while a request waits on it.
        /// </summary>
        public enum MacBrUSBDeviceWorkflowStatus
        {
            kNone,
            kRunning
        }

        private readonly BRUSBDevice device;

        private MacBrUSB(BRUSBDevice device)
        {
            this.device = device;
        }

        public ushort VendorId => device.VendorId;

        public ushort ProductId => device.ProductId;

        public string SerialNumber => device.SerialNumber;

        public bool HasWorkflow => BRIOKitService.getDeviceHasWorkflow(device);

        public int HasButtonRegistration => BRIOKitService.getDeviceHasButtonRegistration(device);

        /// <summary>
        /// The first device with this vendor and product ID (and serial, unless it is null), or null.
        /// </summary>
        public static MacBrUSB GetUSBDevice(ushort vendorId, ushort productId, string serial, bool needsPipes, bool shouldDeviceOpen)
        {
            // A null list from the native lookup passes through ?. as no match; a null serial
            // accepts the first device with these IDs.
            var found = BRIOKit.DeviceWithVendorId(vendorId, productId, needsPipes, shouldDeviceOpen)
                ?.FirstOrDefault((d) => serial == null || d.SerialNumber == serial);
            return found == null ? null : new MacBrUSB(found);
        }

        public static bool DeviceExists(ushort vendorId, ushort productId, string serial)
        {
            return BRIOKit.DeviceExistsWithVendorId(vendorId, productId, serial);
        }

        /// <summary>
        /// Opens the device's workflow service; null when there is no device.
        /// </summary>
        /// <exception cref="BRUSBIOExclusiveAccessException">The service is open elsewhere.</exception>
        public static MacWorkflowUSBConnection CreateWorkflowConnection(MacBrUSB device)
        {
            if (device == null)
            {
                return null;
            }
            // If OpenInterface throws, no connection object is made and the exception reaches the
            // caller.
            var service = new BRUSBWorkflowService(device.device);
            service.OpenInterface();
            return new MacWorkflowUSBConnection(service);
        }

        public bool Refresh()
        {
            return device.refresh();
        }

        /// <summary>
        /// Returns whether the native query succeeded. status is kRunning only when the query
        /// succeeded and the device reports UserOperating; it is kNone otherwise, failure included.
        /// </summary>
        public bool GetDeviceWorkflowStatus(out MacBrUSBDeviceWorkflowStatus status)
        {
            var raw = BRIOKitDeviceWorkflowStatus.None;
            var ok = BRIOKitService.getDeviceWorkflowStatus(device, ref raw);
            status = ok && raw == BRIOKitDeviceWorkflowStatus.UserOperating ? MacBrUSBDeviceWorkflowStatus.kRunning : MacBrUSBDeviceWorkflowStatus.kNone;
            return ok;
        }

        public bool PutWorkflowServiceStatus(MacBrUSBWorkflowServiceStatus status)
        {
            // Running maps to Working and Stopped maps to None.
            return BRIOKitService.getPutWorkflowServiceStatus(device, status == MacBrUSBWorkflowServiceStatus.Running ? BRIOKitWorkflowServiceStatus.Working : BRIOKitWorkflowServiceStatus.None);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Throws the exception for a failed native status.
        /// </summary>
        private static void ThrowIfFailed(int rawCode)
        {
            // The native code is first reduced to an error kind; any kind other than Success and
            // the three named failures becomes the general BRUSBIOException.
            switch (BRIOKitService.ErrorCode(rawCode))
            {
                case BRIOKitErrorCode.Success:
                    return;
                case BRIOKitErrorCode.Timeout:
                    throw new BRUSBIOTimeoutException();
                case BRIOKitErrorCode.NotOpen:
                    throw new BRUSBIONotOpenException();
                case BRIOKitErrorCode.ExclusiveAccess:
                    throw new BRUSBIOExclusiveAccessException();
                default:
                    throw new BRUSBIOException();
            }
        }

        /// <summary>
        /// An open workflow service: reads wait up to the In timeout, polling every RetryInterval ms.
        /// </summary>
        public class MacWorkflowUSBConnection : IDisposable
        {
            /// <summary>
            /// Poll interval in milliseconds; Read divides its timeout by it to get the native
            /// retry count.
            /// </summary>
            private const uint RetryInterval = 10;

            private BRUSBWorkflowService service;

            private int readTimeout;

            /// <summary>
            /// Set by Shutdown and never cleared, so a shut direction stays shut for the life of
            /// the connection.
            /// </summary>
            private bool inShut;

            private bool outShut;

            internal MacWorkflowUSBConnection(BRUSBWorkflowService service)
            {
                this.service = service;
            }

            public void SetTimeout(int milisec, BrConnectionDirection direction)
            {
                if (direction != BrConnectionDirection.Out)
                {
                    // A Receive or both-directions timeout sets the read timeout; an Out-only
                    // timeout is ignored because writes take none.
                    readTimeout = milisec;
                }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                if (inShut)
                {
                    return 0;
                }
                // Pinning stops the garbage collector from moving the array while the native read
                // fills it; the finally block frees the pin even when ThrowIfFailed throws.
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    uint size = (uint)count;
                    // size goes in as the space asked for and comes back as the bytes read.
                    // Example: a 1000 ms timeout gives 1000 / 10 = 100 retries 10 ms apart, and a
                    // timeout under 10 ms gives 0 retries.
                    ThrowIfFailed(service.read(handle.AddrOfPinnedObject() + offset, ref size, (uint)readTimeout / RetryInterval, RetryInterval));
                    return (int)size;
                }
                finally
                {
                    handle.Free();
                }
            }

            public int Write(byte[] buffer, int offset, int count)
            {
                if (outShut)
                {
                    return 0;
                }
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    // Once the native write succeeds the full count is reported, so no partial
                    // count is ever returned.
                    ThrowIfFailed(service.write(handle.AddrOfPinnedObject() + offset, (uint)count));
                    return count;
                }
                finally
                {
                    handle.Free();
                }
            }

            /// <summary>
            /// Ends reading, writing or both; a shut direction reads or writes nothing.
            /// </summary>
            public void Shutdown(BrConnectionDirection direction)
            {
                // Out shuts only writing, In shuts only reading, and any other direction shuts
                // both.
                inShut |= direction != BrConnectionDirection.Out;
                outShut |= direction != BrConnectionDirection.In;
            }

            public void Close()
            {
                // The field is cleared before CloseInterface runs, so a second Close or Dispose
                // reaches only a null service and does nothing.
                var closing = service;
                service = null;
                closing?.CloseInterface();
            }

            public void Dispose()
            {
                Close();
            }
        }
    }
}
