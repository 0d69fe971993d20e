using AppControl.Service;

namespace AppControl
{
    /// <summary>
    /// Sends one request over a connected socket and reads its reply.
    /// </summary>
    public class Requestor
    {
        public CommandResponse ProcessCommand(ICommandSocket socket, CommandRequest request)
        {
            CommandFrame.WriteRequest(socket, request);
            return CommandFrame.ReadResponse(socket);
        }
    }
}
