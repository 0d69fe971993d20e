/*
 * Base for the service plugins that relay workflow commands to the workflow client application
 * over a named pipe. ProcessCommandResponse maps four workflow command kinds to request and
 * response message types and hands them to HandleRequest. HandleRequest asks IAppLauncher to start
 * the client, decodes the JSON request in the request's charset, forwards it through
 * AppControlNamedPipeClient and wraps the result or error back into a CommandResponse. Subclasses
 * choose which command kinds list and button requests are forwarded as.
 */
using System;
using AppControl;
using AppControl.InterService;
using AppControl.Interface;
using AppControl.Service;
using WorkflowAppControlService.Interface;
using Command = WorkflowCommand.Common.Definition.CommandKind;
using Message = WorkflowCommand.Message;
using Common = WorkflowCommand.Common;

namespace WorkflowAppControlService.Plugin
{
    public abstract class WorkflowAppControlPlugin : ServicePlugin
    {
        private readonly IAppLauncher appLauncher;

        public WorkflowAppControlPlugin() : base()
        {
            // IAppLauncher must be registered in DIContainer before any plugin is constructed.
            appLauncher = DIContainer.GetInstance<IAppLauncher>();
        }

        private bool IsAppAlreadyLaunched()
        {
            return false;
        }

        public override CommandResponse ProcessCommandResponse(CommandRequest request)
        {
            CommandResponse commandResult;
            try
            {
                // Unknown kinds and any exception, such as a decode or pipe failure, both come
                // back as ErrorServiceNotFound; in the exception case the error text is the
                // exception's message.
                switch ((Command)request.CommandKind)
                {
                    case Command.ExecuteWorkflow:
                        commandResult = HandleRequest<Message.ExecuteWorkflowRequest, Message.ExecuteWorkflowResponse>(request);
                        break;
                    case Command.ExecuteButtonWorkflow:
                        // Button and list requests are forwarded under the subclass's command
                        // kind; execute and detail requests keep the incoming kind.
                        commandResult = HandleRequest<Message.ExecuteButtonWorkflowRequest, Message.ExecuteButtonWorkflowResponse>(request, ExecuteButtonWorkflowCommandKind);
                        break;
                    case Command.ListWorkflows:
                        commandResult = HandleRequest<Message.ListWorkflowsRequest, Message.ListWorkflowsResponse>(request, WorkflowListCommandKind);
                        break;
                    case Command.GetWorkflowDetail:
                        commandResult = HandleRequest<Message.GetWorkflowDetailRequest, Message.GetWorkflowDetailResponse>(request);
                        break;
                    default:
                        commandResult = this.CreateErrorResponse(request, (byte)WorkflowAppControlStatus.ErrorServiceNotFound, "Passed data could not be interpreted. Please confirm protocol spec.");
                        break;
                }
            }
            catch (Exception ex)
            {
                commandResult = this.CreateErrorResponse(request, (byte)WorkflowAppControlStatus.ErrorServiceNotFound, ex.Message);
            }
            return commandResult;
        }

        protected abstract Command WorkflowListCommandKind { get; }

        protected abstract Command ExecuteButtonWorkflowCommandKind { get; }

        private CommandResponse HandleRequest<TRequestContent, TResponseContent>(CommandRequest request, Command? requestCommandKind = null)
            where TRequestContent : class where TResponseContent : class
        {
            // Launch runs whenever IsAppAlreadyLaunched returns false, before the request is
            // decoded or forwarded.
            if (!IsAppAlreadyLaunched())
            {
                appLauncher.Launch();
            }

            var workflowRequest = DeserializeFromJson<TRequestContent>(request);
            logger.OutputLog($"{typeof(TRequestContent).Name} command is requested.", nameof(HandleRequest));
            logger.OutputLog($"Request Data : ", nameof(HandleRequest));
            logger.OutputLog(GetRequestContentString(request), nameof(HandleRequest));

            var client = new AppControlNamedPipeClient(
                Common.Definition.WorkflowServicePluginNumber,
                Common.Definition.WorkflowPipeName,
                Common.Definition.WorkflowPipeServiceName,
                Common.Definition.WorkflowPipeTimeout);

            // E.g. a ListWorkflows request through the network-device plugin is sent on as
            // ListWorkflowsServer, yet the response built below still echoes the caller's original
            // CommandKind.
            var commandKind = requestCommandKind.HasValue ? (byte)requestCommandKind.Value : request.CommandKind;
            var result = client.ProcessCommandRequest<TRequestContent, TResponseContent>(commandKind, workflowRequest);
            // On failure the pipe client's own status byte is passed back unchanged, together with
            // its error message.
            if (result.Status != CommandStatus.Success)
            {
                logger.OutputLog("Response Data : " + result.ErrorMessage, nameof(HandleRequest));
                return CreateErrorResponse(request, (byte)result.Status, result.ErrorMessage);
            }

            logger.OutputLog("Response Data : " + SerializeToJson(result.Result), nameof(HandleRequest));
            // Encoded in the request's charset, so the caller can decode the reply the same way it
            // encoded the request.
            var contentBytes = SerializeToJsonBytes(result.Result, request);
            var response = new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = (byte)WorkflowAppControlStatus.Success,
                Content = contentBytes
            };
            return response;
        }

        #region Helper Method
        /// <summary>
        /// Create error CommandResponse
        /// </summary>
        /// <param name="request">Request information</param>
        /// <param name="status">Status</param>
        /// <param name="errorMessageStr">Error message</param>
        /// <returns>CommandResponse to be returned</returns>
        protected internal CommandResponse CreateErrorResponse(CommandRequest request, byte status, string errorMessageStr)
        {
            var errorMessage = new ErrorMessage { Message = errorMessageStr };
            var response = new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = status,
                Content = SerializeToJsonBytes(errorMessage, request),
            };
            return response;
        }

        /// <summary>
        /// Decodes Content into text with the request's code page first, then parses that text as
        /// JSON into T.
        /// </summary>
        protected internal T DeserializeFromJson<T>(CommandRequest request) where T : class
        {
            return CommonCommand.DeserializeFromJson<T>(
                GetRequestContentString(request));
        }

        protected internal string GetRequestContentString(CommandRequest request)
        {
            return CommonCommand.ConvertByteArrayToString(
                request.Content, (CodePage)request.CharSet);
        }

        protected internal string SerializeToJson<T>(T obj)
        {
            return CommonCommand.SerializeToJson(obj);
        }

        /// <summary>
        /// Serializes to JSON, then encodes the text with the code page named by the request's
        /// CharSet byte.
        /// </summary>
        protected internal byte[] SerializeToJsonBytes<T>(T obj, CommandRequest request)
        {
            return CommonCommand.ConvertStringToByteArray(
                SerializeToJson(obj), (CodePage)request.CharSet);
        }
        #endregion

    }
}
