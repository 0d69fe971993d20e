/*
 * Hands out a fresh, unconnected USBCommandSocket on every Create call, sharing no state.
 */
using AppControl.Extension.Mac.Impl;

namespace AppControl.Extension.Mac.Impl
{
    public class USBCommandSocketFactory : Interface.IUSBCommandSocketFactory
    {
        public Interface.IUSBCommandSocket Create()
        {
            return new USBCommandSocket();
        }
    }
}
