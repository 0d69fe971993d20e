/*
 * Creates the TCP-backed client adaptor from the pipe name alone and ignores the server name,
 * direction and options. SetUp registers this factory.
 */
using AppControl.InterService.Interface;
using System.IO.Pipes;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeClientStreamFactory2 : INamedPipeClientStreamFactory
    {
        public INamedPipeClientStreamAdaptor CreateClient(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            return new NamedPipeClientStreamAdaptor2(pipeName);
        }
    }
}
