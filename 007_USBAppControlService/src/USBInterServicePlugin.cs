/*
 * Receives device registration and unregistration commands from other services, decodes the JSON
 * device information they carry and raises DeviceRegistrationChanged with the matching state. The
 * reply reports status 0 once the event has been raised. It keeps status 0xc1 when the command
 * kind is neither of the two handled, or when decoding or a handler throws; in that last case the
 * reply also carries a JSON error message.
 */
using System;
using AppControl;
using WorkflowCommand.Common;

namespace USBAppControlService
{
    public class USBInterServicePlugin : ServicePlugin
    {
        #region <Enum>

        /// <summary>
        /// USB機器の登録状態
        /// </summary>
        public enum DeviceRegistration
        {
            /// <summary> USB機器を登録 </summary>
            Register,

            /// <summary> USB機器を登録解除 </summary>
            Unregister,
        }

        #endregion

        #region <Event>

        /// <summary>
        /// Carries the requested change, and the device it concerns, to DeviceRegistrationChanged
        /// subscribers.
        /// </summary>
        public class DeviceRegistrationChangedEventArgs : EventArgs
        {
            /// <summary> コマンドの受信結果 </summary>
            public DeviceRegistration State { get; set; }

            public USBConnectionInformation DeviceInfo { get; set; }
        }

        /// <summary> USB機器の登録状態の変化イベント </summary>
        public event EventHandler<DeviceRegistrationChangedEventArgs> DeviceRegistrationChanged;

        #endregion

        public override CommandResponse ProcessCommandResponse(CommandRequest request)
        {
            // 戻り値の初期値
            CommandResponse response = new CommandResponse()
            {
                Category = request.Category,
                CommandKind = request.CommandKind,
                Status = 0xc1,
                Content = null
            };

            try
            {
                // Any other command kind matches no case, so the default reply with status 0xc1
                // and no content is returned.
                Definition.CommandKind cmdKind = (Definition.CommandKind)request.CommandKind;

                switch (cmdKind)
                {
                    // The content is decoded with the character set named in the request before it
                    // is parsed as JSON.
                    case Definition.CommandKind.DeviceRegistration:   // USB機器の登録
                        {
                            // JSON文字列→string
                            string contentStr = CommonCommand.ConvertByteArrayToString(request.Content, (CodePage)request.CharSet);
                            logger.OutputLog(contentStr, nameof(ProcessCommandResponse));
                            USBConnectionInformation info = CommonCommand.DeserializeFromJson<USBConnectionInformation>(contentStr);
                            // Subscribers run synchronously here, so an exception they throw
                            // reaches the catch below and the reply is not marked successful. With
                            // no subscriber the command still succeeds.
                            DeviceRegistrationChanged?.Invoke(this, new DeviceRegistrationChangedEventArgs() { State = DeviceRegistration.Register, DeviceInfo = info });
                            response.Status = 0;
                            response.Content = null;
                            break;
                        }

                    case Definition.CommandKind.DeviceUnregistration: // USB機器の登録解除
                        {
                            // JSON文字列→string
                            string contentStr = CommonCommand.ConvertByteArrayToString(request.Content, (CodePage)request.CharSet);
                            logger.OutputLog(contentStr, nameof(ProcessCommandResponse));
                            USBConnectionInformation info = CommonCommand.DeserializeFromJson<USBConnectionInformation>(contentStr);
                            // Unregistration follows the same steps as registration and differs
                            // only in the state passed to subscribers.
                            DeviceRegistrationChanged?.Invoke(this, new DeviceRegistrationChangedEventArgs() { State = DeviceRegistration.Unregister, DeviceInfo = info });
                            response.Status = 0;
                            response.Content = null;
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // ログ出力
                logger.OutputLog(ex.Message, "ProcessCommandResponse");

                ErrorMessage err = new ErrorMessage { Message = ex.Message };
                // The error message is encoded with the request's character set, and the status
                // stays 0xc1.
                response.Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson(err), (CodePage)request.CharSet);
            }

            return response;
        }
    }
}
