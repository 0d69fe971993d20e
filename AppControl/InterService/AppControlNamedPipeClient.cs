/*
 * Sends a typed request to a command server over a pipe and returns its typed reply. Each call
 * opens a new pipe client and serializes the request as JSON in the client's code page. A
 * Requestor then exchanges it for a reply, whose status is checked before any content is read as
 * JSON. The shared Exchange method sets the result's status and message, so the two public
 * overloads differ only in whether they read reply content.
 */
using System;
using System.IO.Pipes;
using AppControl.InterService.Interface;
using AppControl.Service;

namespace AppControl.InterService
{
    /// <summary>
    /// Sends typed requests over a pipe; each request uses a new connection. Failures come back as
    /// a result with ErrorMessage set, never as an exception.
    /// </summary>
    public class AppControlNamedPipeClient : CommandServiceClient
    {
        /// <summary>
        /// A client connection of a pipe, from the registered INamedPipeClientStreamFactory.
        /// </summary>
        public class NamedPipeClientSocket : PipeStreamSocket
        {
            /// <summary>
            /// The stream is supplied in Connect, so the socket has none until Connect runs.
            /// </summary>
            public NamedPipeClientSocket() : base(null)
            {
            }

            public bool Connect(string serviceName, string pipeName, int timeout)
            {
                try
                {
                    var client = DIContainer.GetInstance<INamedPipeClientStreamFactory>().CreateClient(serviceName, pipeName, PipeDirection.InOut, PipeOptions.None);
                    adaptor = client;
                    client.Connect(timeout);
                    return client.IsConnected;
                }
                catch (Exception)
                {
                    // Any exception, such as a missing factory registration or a connect timeout,
                    // becomes false.
                    return false;
                }
            }
        }

        private readonly string pipeName;

        private readonly string serviceName;

        private readonly int timeout;

        public AppControlNamedPipeClient(byte commandCategory, string pipeName, string serviceName, int timeout) : base(commandCategory, CodePage.UTF8)
        {
            this.pipeName = pipeName;
            this.serviceName = serviceName;
            this.timeout = timeout;
        }

        public override CommandResult<RESPONSE> ProcessCommandRequest<REQUEST, RESPONSE>(byte commandKind, REQUEST request)
        {
            var result = new CommandResult<RESPONSE>();
            // The callback runs only after a success status, so Result stays at its default when
            // the call fails.
            Exchange(commandKind, request, result, (content) => result.Result = CommonCommand.DeserializeFromJson<RESPONSE>(CommonCommand.ConvertByteArrayToString(content, CodePage)));
            return result;
        }

        public override CommandResult ProcessCommandRequest<REQUEST>(byte commandKind, REQUEST request)
        {
            var result = new CommandResult();
            Exchange(commandKind, request, result, (content) => { });
            return result;
        }

        private void Exchange<REQUEST>(byte commandKind, REQUEST request, CommandResult result, Action<byte[]> readContent)
        {
            // ArgumentError stays the status when an exception comes before a reply.
            result.Status = CommandStatus.ArgumentError;
            try
            {
                using (var socket = new NamedPipeClientSocket())
                {
                    if (!socket.Connect(serviceName, pipeName, timeout))
                    {
                        // A failed connection returns CommandFailure without sending anything.
                        result.Status = CommandStatus.CommandFailure;
                        result.ErrorMessage = "Connection has failed.";
                        return;
                    }
                    var content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson(request), CodePage);
                    var response = new Requestor().ProcessCommand(socket, new CommandRequest()
                    {
                        Category = CommandCategory,
                        CommandKind = commandKind,
                        CharSet = (ushort)CodePage,
                        Length = (uint)content.Length,
                        Content = content
                    });
                    // Example: a ServiceNotFound reply (0xC1) with content {"message":"x"} gives
                    // that status and the message x; empty content leaves ErrorMessage null.
                    if ((CommandStatus)response.Status != CommandStatus.Success)
                    {
                        result.Status = (CommandStatus)response.Status;
                        result.ErrorMessage = response.Content.Length > 0 ? CommonCommand.DeserializeFromJson<ErrorMessage>(CommonCommand.ConvertByteArrayToString(response.Content, CodePage)).Message : null;
                        return;
                    }
                    readContent(response.Content);
                    // Success is set only after the content has been read, so content that fails
                    // to parse leaves ArgumentError together with the exception's message.
                    result.Status = CommandStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // The status stays as last set: usually ArgumentError, but the reply's own status
                // when parsing its error content throws.
                logger.OutputLog(ex.Message, nameof(ProcessCommandRequest));
                result.ErrorMessage = ex.Message;
            }
        }
    }
}
