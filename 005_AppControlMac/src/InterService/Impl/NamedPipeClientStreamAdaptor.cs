/*
 * Exposes a notification-based client pipe through the client adaptor interface. It inherits read,
 * write and timeout handling and adds a timed connect.
 */
using AppControl.InterService.Interface;
using AppControl.Mac.Pipe;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeClientStreamAdaptor : PipeStreamAdaptor<ClientPipe>, INamedPipeClientStreamAdaptor
    {
        public NamedPipeClientStreamAdaptor(string pipeName) : base(new ClientPipe(pipeName))
        {
        }

        public void Connect(int timeout)
        {
            pipe.Connect(timeout);
        }
    }
}
