/*
 * Exposes a notification-based server pipe through the server adaptor interface. WaitForConnection
 * completes once the pipe accepts a client's connection request, or ends when the token is
 * cancelled.
 */
using AppControl.InterService.Interface;
using AppControl.Mac.Pipe;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AppControl.Mac.InterService.Impl
{
    public class NamedPipeServerStreamAdaptor : PipeStreamAdaptor<ServerPipe>, INamedPipeServerStreamAdaptor
    {
        public NamedPipeServerStreamAdaptor(string pipeName) : base(new ServerPipe(pipeName))
        {
        }

        public async Task WaitForConnection(CancellationToken cancellationToken)
        {
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
