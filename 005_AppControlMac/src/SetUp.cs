/*
 * Registers the TCP-backed server and client factories in the container, so adaptors created
 * through them connect over TCP ports rather than notifications.
 */
using AppControl.Mac.InterService.Impl;
using AppControl.InterService.Interface;

namespace AppControl.Mac
{
    public static class SetUp
    {
        public static void DoSetUp()
        {
            DIContainer.Register<INamedPipeServerStreamFactory, NamedPipeServerStreamFactory2>();
            DIContainer.Register<INamedPipeClientStreamFactory, NamedPipeClientStreamFactory2>();
        }
    }
}
