using System;
using System.Runtime.InteropServices;

namespace Norvirex.IO
{
    /// <summary>
    /// USB pipe.
    /// </summary>
    public class BRUSBPipe
    {
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Declared but not called in this class; properties are filled in from outside through
        /// init setters.
        /// </summary>
        [DllImport("libBRIOKit.dylib")]
        static extern IntPtr objc_getClass(string objc_className);

        /// <summary>
        /// Direction.
        /// </summary>
        public byte Direction { get; init; }

        /// <summary>
        /// Interval.
        /// </summary>
        public byte Interval { get; init; }

        /// <summary>
        /// TransferType.
        /// </summary>
        public byte TransferType { get; init; }

        /// <summary>
        /// Number.
        /// </summary>
        public byte Number { get; init; }

        /// <summary>
        /// MaxPacketSize.
        /// </summary>
        public ushort MaxPacketSize { get; init; }

        /// <summary>
        /// Pointer.
        /// </summary>
        public IntPtr Handle { get; init; }

        /// <summary>
        /// Inits a BRUSBPipe instance.
        /// </summary>
        /// <param name="hwnd">Handle.</param>
        public BRUSBPipe(IntPtr hwnd)
        {
            // Only the handle is set here; the other properties keep their defaults unless an
            // object initializer sets them.
            Handle = hwnd;
        }
    }
}
