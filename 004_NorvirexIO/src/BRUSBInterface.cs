using System;
using System.Runtime.InteropServices;

namespace Norvirex.IO
{
    /// <summary>
    /// USB interface.
    /// </summary>
    public class BRUSBInterface
    {
        /// <summary>
        /// Declared but not called; values are set through init setters.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        /// <summary>
        /// Endpoint count.
        /// </summary>
        public byte EndpointCount { get; init; }

        /// <summary>
        /// Interface class.
        /// </summary>
        public byte InterfaceClass { get; init; }

        /// <summary>
        /// Interface sub class.
        /// </summary>
        public byte InterfaceSubClass { get; init; }

        /// <summary>
        /// Number.
        /// </summary>
        public byte Number { get; init; }

        /// <summary>
        /// Handle.
        /// </summary>
        public IntPtr Handle { get; init; }

        /// <summary>
        /// Pipes.
        /// </summary>
        public BRUSBPipe[] Pipes { get; init; } = Array.Empty<BRUSBPipe>();

        /// <summary>
        /// Inits a BRUSBInterface instance.
        /// </summary>
        /// <param name="hwnd">Handle.</param>
        public BRUSBInterface(IntPtr hwnd)
        {
            // Only the handle is set here.
            Handle = hwnd;
        }
    }
}
