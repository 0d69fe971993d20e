/*
 * Creates the notification-based client adaptor from the pipe name alone; the server name,
 * direction and options are ignored.
 */
using AppControl.InterService.Interface;
using System.IO.Pipes;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeClientStreamFactory : INamedPipeClientStreamFactory
    {
        public INamedPipeClientStreamAdaptor CreateClient(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            return new NamedPipeClientStreamAdaptor(pipeName);
        }
    }
}
