using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace Norvirex.IO
{
    /// <summary>
    /// USB print service.
    /// </summary>
    public class BRUSBPrintService
    {
        /// <summary>
        /// Each overload binds objc_msgSend with a different signature, so the argument and return
        /// types must match the selector sent through it exactly.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Takes NativeHandle as the selector so it differs from the IntPtr overload only by
        /// parameter type; it reads the result as an int status code.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern int objc_msgSend(IntPtr receiver, NativeHandle selector);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr device);

        [DllImport("libBRIOKit.dylib")]
        static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, uint size);

        [DllImport("libBRIOKit.dylib")]
        static extern int objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr buffer, ref uint size, uint retryCount, uint interval);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        const string class_name = "BRUSBPrintService";

        /// <summary>
        /// Each instance keeps its own native object, bound to its own device.
        /// </summary>
        IntPtr usb_object;

        /// <summary>
        /// Inits a BRUSBPrintService instance.
        /// </summary>
        /// <param name="device">The device.</param>
        public BRUSBPrintService(BRUSBDevice device)
        {
            // Allocation and initWithDevice: are two separate sends; the initializer may return a
            // different object, so its result is what gets stored.
            usb_object = objc_msgSend(objc_getClass(class_name), Selector.GetHandle("alloc"));
            usb_object = constructor(device);
        }

        /// <summary>
        /// Opens the printer interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        /// <exception cref="BRUSBIOExclusiveAccessException">Exclusive Access Exception.</exception>
        public void OpenInterface()
        {
            var rc = BRIOKitService.ErrorCode(open());
            if (rc != BRIOKitErrorCode.Success)
            {
                // Only the exclusive-access code gets its own exception type; every other failure
                // becomes a plain BRUSBIOException.
                throw rc == BRIOKitErrorCode.ExclusiveAccess ? new BRUSBIOExclusiveAccessException() : new BRUSBIOException();
            }
        }

        /// <summary>
        /// Closes the printer interface.
        /// </summary>
        /// <exception cref="BRUSBIOException">USBIO Exception.</exception>
        public void CloseInterface()
        {
            var rc = BRIOKitService.ErrorCode(close());

            if (rc != BRIOKitErrorCode.Success)
            {
                // Close does not tell exclusive access apart from other failures.
                throw new BRUSBIOException();
            }
        }

        /// <summary>
        /// Constructor the specified device.
        /// </summary>
        public IntPtr constructor(BRUSBDevice device)
        {
            return objc_msgSend(usb_object, Selector.GetHandle("initWithDevice:"), device.Handle);
        }

        /// <summary>
        /// Close this instance.
        /// </summary>
        public int close()
        {
            return objc_msgSend(usb_object, (NativeHandle)Selector.GetHandle("close"));
        }

        /// <summary>
        /// Open this instance.
        /// </summary>
        public int open()
        {
            return objc_msgSend(usb_object, (NativeHandle)Selector.GetHandle("open"));
        }

        /// <summary>
        /// Read the specified buffer, size, retryCount and interval.
        /// </summary>
        public int read(IntPtr buffer, ref uint size, uint retryCount, uint interval)
        {
            // size is passed by reference so the native side can report back how many bytes it
            // actually read.
            return objc_msgSend(usb_object, Selector.GetHandle("read:size:retryCount:interval:"), buffer, ref size, retryCount, interval);
        }

        /// <summary>
        /// Write the specified buffer and size.
        /// </summary>
        public int write(IntPtr buffer, uint size)
        {
            // The caller owns buffer and must keep it valid for at least size bytes until the call
            // returns.
            return objc_msgSend(usb_object, Selector.GetHandle("write:size:"), buffer, size);
        }
    }
}
