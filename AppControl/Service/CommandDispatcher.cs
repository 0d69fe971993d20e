/*
 * Serves one request per socket: it reads a framed request, finds the plugin registered under the
 * request's Category byte, lets that plugin build the reply, and writes the reply back on the same
 * socket. A missing plugin or a plugin exception becomes an error reply with a JSON message
 * instead of an exception, so only reading, building or writing the frame can still throw.
 */
using System;
using System.Collections.Generic;

namespace AppControl.Service
{
    /// <summary>
    /// Reads one request, hands it to the plugin registered under its Category and writes the
    /// reply.
    /// </summary>
    public class CommandDispatcher : IDisposable
    {
        /// <summary>
        /// The caller's dictionary itself is kept, so plugins registered on the server after
        /// construction are found too.
        /// </summary>
        private readonly Dictionary<byte, ServicePlugin> services;

        public CommandDispatcher(Dictionary<byte, ServicePlugin> services)
        {
            this.services = services;
        }

        public void ProcessCommandSocket(ICommandSocket socket)
        {
            var request = CommandFrame.ReadRequest(socket);
            CommandResponse response;
            ServicePlugin plugin;
            if (!services.TryGetValue(request.Category, out plugin))
            {
                response = CreateErrorResponse(request, CommandStatus.ServiceNotFound, "No service for category " + request.Category);
            }
            else
            {
                try
                {
                    response = plugin.ProcessCommandResponse(request);
                }
                catch (Exception ex)
                {
                    // Only the exception message goes back to the client; its type and stack are
                    // dropped.
                    response = CreateErrorResponse(request, CommandStatus.CommandFailure, ex.Message);
                }
            }
            CommandFrame.WriteResponse(socket, response);
        }

        /// <summary>
        /// Echoes Category and CommandKind, stores the status as a byte, and encodes the JSON
        /// message in the request's own CharSet.
        /// </summary>
        private static CommandResponse CreateErrorResponse(CommandRequest request, CommandStatus status, string message)
        {
            return new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = (byte)status,
                Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson(new ErrorMessage { Message = message }), (CodePage)request.CharSet)
            };
        }

        /// <summary>
        /// Holds no resources; an empty Dispose lets the server use the dispatcher in a using
        /// block.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
