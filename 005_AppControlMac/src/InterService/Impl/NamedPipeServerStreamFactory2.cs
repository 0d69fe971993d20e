/*
 * Creates the TCP-backed server adaptor from the pipe name and ignores the other pipe parameters.
 * SetUp registers this factory for servers.
 */
using AppControl.InterService.Interface;
using System.IO.Pipes;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeServerStreamFactory2 : INamedPipeServerStreamFactory
    {
        public INamedPipeServerStreamAdaptor CreateServer(string pipeName, PipeDirection direction, int maxNumber, PipeTransmissionMode mode, PipeOptions option)
        {
            return new NamedPipeServerStreamAdaptor2(pipeName);
        }
    }
}
