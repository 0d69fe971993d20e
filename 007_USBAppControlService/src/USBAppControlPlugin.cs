/*
 * Forwards a command request to the application control service over a named pipe and hands back
 * that service's reply. A default response is returned whenever the pipe cannot be connected: it
 * echoes the request's category and kind, has status 0xc1 and carries no content. On an exception
 * the same status is kept and a JSON error message is placed in the content.
 */
using AppControl;
using AppControl.InterService;
using System;
using USBAppControlService.Interface;
using WorkflowCommand.Common;

namespace USBAppControlService
{
    /// <summary>
    /// USB対象アプリケーション情報サービスのプラグイン実装
    /// </summary>
    public class USBAppControlPlugin : ServicePlugin
    {
        /// <summary>
        /// コマンド要求処理
        /// </summary>
        /// <param name="request">要求電文</param>
        /// <returns>応答電文</returns>
        public override CommandResponse ProcessCommandResponse(CommandRequest request)
        {
            CommandResponse response = new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = 0xc1,
                Content = null
            };

            try
            {
                // The using block disposes the pipe client on every exit, including the early
                // return of the server's response.
                using (AppControlNamedPipeClient.NamedPipeClientSocket command = new AppControlNamedPipeClient.NamedPipeClientSocket())
                {
                    // 接続要求
                    if (command.Connect(Definition.AppControlPipeServiceName, Definition.AppControlPipeName, Definition.AppControlPipeTimeout))
                    {
                        logger.OutputLog("Connection is established.", "ProcessCommandResponse");

                        // コマンド要求送信および応答受信
                        CommandResponse serverResponse = (new Requestor()).ProcessCommand(command, request);
                        logger.OutputLog("Response Status : " + serverResponse.Status, "ProcessCommandResponse");

                        return serverResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                // ログ出力
                logger.OutputLog(ex.Message, "ProcessCommandResponse");

                ErrorMessage err = new ErrorMessage { Message = ex.Message };
                // The error text is encoded with the request's own character set, so the caller
                // can decode it the same way it encoded the request.
                response.Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson(err), (CodePage)request.CharSet);
            }

            return response;
        }
    }
}
