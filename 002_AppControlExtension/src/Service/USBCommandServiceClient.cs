/*
 * Sends one command to a USB device per call and turns the device's reply into a CommandResult.
 * Each ProcessCommandRequest overload asks the injected factory for a fresh socket, applies the
 * read and write timeouts, and connects with the stored vendor, product and serial values. It then
 * sends a JSON request through Requestor and reads one response. The socket is disposed when the
 * call ends, so no connection outlives a request. Exceptions raised inside either overload are
 * caught, logged and returned as a result that carries a status and a message.
 */
using System;
using System.IO;

using AppControl.Extension.Interface;
using AppControl.Service;

namespace AppControl.Extension.Service
{
  /// <summary>
  /// USBCOMMANDコマンドサービスクライアントクラス
  /// </summary>
  public class USBCommandServiceClient : CommandServiceClient
  {
    /// <summary>
    /// USBCOMMANDコマンドソケットファクトリ
    /// </summary>
    private readonly IUSBCommandSocketFactory usbCommandSocketFactory;

    /// <summary>
    /// 読み込みタイムアウト
    /// </summary>
    public int ReadWaitTime { get; set; } = READ_WAIT_TIME;

    /// <summary>
    /// 書き込みタイムアウト
    /// </summary>
    public int WriteWaitTime { get; set; } = WRITE_WAIT_TIME;

    /// <summary>
    /// 読み込みタイムアウト既定値
    /// </summary>
    private static readonly int READ_WAIT_TIME = 10000;

    /// <summary>
    /// 書き込みタイムアウト既定値
    /// </summary>
    private static readonly int WRITE_WAIT_TIME = 10000;

    /// <summary>
    /// USBDeviceVendorID
    /// </summary>
    private int _vendorID;

    /// <summary>
    /// USBDeviceProductID
    /// </summary>
    private int _productID;

    /// <summary>
    /// USBDeviceSerialNumber
    /// </summary>
    private string _serial;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="vendorID"></param>
    /// <param name="productID"></param>
    /// <param name="serial"></param>
    /// <param name="commandCategory"></param>
    /// <param name="codePage"></param>
    public USBCommandServiceClient(int vendorID, int productID, string serial, byte commandCategory, CodePage codePage) : base(commandCategory, codePage)
    {
      this._vendorID = vendorID;
      this._productID = productID;
      this._serial = serial;
      // The factory is resolved once here and reused, but each request still gets its own socket
      // from Create.
      this.usbCommandSocketFactory = DIContainer.GetInstance<IUSBCommandSocketFactory>();
    }

    #region CommandServiceClient

    /// <summary>
    /// Returns the device's JSON reply deserialized as RESPONSE when the reply status is Succeeded;
    /// every other outcome comes back through the catch with Result left unset.
    /// </summary>
    public override CommandResult<RESPONSE> ProcessCommandRequest<REQUEST, RESPONSE>(byte commandKind, REQUEST request)
    {
      // Stays ArgumentError until a reply status is read or the connect fails, so that is the
      // status returned for exceptions from Create, SetTimeout, serialization or the exchange
      // itself.
      CommandStatus status = CommandStatus.ArgumentError;

      try
      {
        logger.OutputLog(string.Format(@"Start connecting to device ({0}, {1}, {2})...", this._vendorID, this._productID, this._serial), nameof(this.ProcessCommandRequest));
        // Disposed on every exit path, including the throws below, so the connection is released
        // before the catch block runs.
        using (var socket = this.usbCommandSocketFactory.Create())
        {
          socket.SetTimeout(this.ReadWaitTime, ConnectionDirection.Receive);
          socket.SetTimeout(this.WriteWaitTime, ConnectionDirection.Send);

          if (socket.Connect(this._vendorID, this._productID, this._serial))
          {
            logger.OutputLog(@"Connection is established.", nameof(this.ProcessCommandRequest));

            var request_command = new CommandRequest();
            request_command.Category = CommandCategory;
            request_command.CommandKind = commandKind;
            request_command.CharSet = (ushort)CodePage;
            // The body is encoded with CodePage.UTF8 whatever CodePage holds, and Length is the
            // encoded byte count rather than the character count of the JSON string.
            request_command.Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson<REQUEST>(request), CodePage.UTF8);
            request_command.Length = (uint)request_command.Content.Length;

            var requester = new Requestor();
            var response_command = requester.ProcessCommand(socket, request_command);

            // Recorded before the check so the catch returns the device's own status; if the error
            // body cannot be parsed, that status is still returned, with the parse error as the
            // message.
            status = (CommandStatus)response_command.Status;
            if (status != CommandStatus.Succeeded)
            {
              var error_message = CommonCommand.DeserializeFromJson<ErrorMessage>(CommonCommand.ConvertByteArrayToString(response_command.Content, CodePage.UTF8)).Message;
              // Thrown only to reach the shared catch, which wraps the device's message into the
              // returned result.
              throw new Exception(error_message);
            }

            var response = CommonCommand.DeserializeFromJson<RESPONSE>(CommonCommand.ConvertByteArrayToString(response_command.Content, CodePage.UTF8));
            return new CommandResult<RESPONSE>() { Status = status, Result = response };
          }
          else
          {
            logger.OutputLog(@"Connection has failed.", nameof(this.ProcessCommandRequest));

            // Set before throwing so a refused connection is reported as CommandFailure rather
            // than ArgumentError.
            status = CommandStatus.CommandFailure;
            throw new Exception(@"Connection has failed.");
          }
        }
      }
      catch (Exception ex)
      {
        logger.OutputLog(ex.Message, nameof(this.ProcessCommandRequest));
        // Callers must read Status and ErrorMessage here; no response object is set.
        return new CommandResult<RESPONSE> { Status = status, ErrorMessage = ex.Message };
      }
      finally
      {
        // Runs after the return value is built on both the success and failure paths, so this line
        // is logged once per call.
        logger.OutputLog(@"Request processing from device is terminated.", nameof(this.ProcessCommandRequest));
      }
    }

    /// <summary>
    /// Same connect, send and status handling as the generic overload, but on success the reply
    /// body is ignored and only Succeeded is returned.
    /// </summary>
    public override CommandResult ProcessCommandRequest<REQUEST>(byte commandKind, REQUEST request)
    {
      CommandStatus status = CommandStatus.ArgumentError;

      try
      {
        logger.OutputLog(string.Format(@"Start connecting to device ({0}, {1}, {2})...", this._vendorID, this._productID, this._serial), nameof(this.ProcessCommandRequest));
        using (var socket = this.usbCommandSocketFactory.Create())
        {
          socket.SetTimeout(this.ReadWaitTime, ConnectionDirection.Receive);
          socket.SetTimeout(this.WriteWaitTime, ConnectionDirection.Send);

          if (socket.Connect(this._vendorID, this._productID, this._serial))
          {
            logger.OutputLog(@"Connection is established.", nameof(this.ProcessCommandRequest));

            var request_command = new CommandRequest();
            request_command.Category = CommandCategory;
            request_command.CommandKind = commandKind;
            request_command.CharSet = (ushort)CodePage;
            request_command.Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson<REQUEST>(request), CodePage.UTF8);
            request_command.Length = (uint)request_command.Content.Length;

            var requester = new Requestor();
            var response_command = requester.ProcessCommand(socket, request_command);

            status = (CommandStatus)response_command.Status;
            if (status != CommandStatus.Succeeded)
            {
              var error_message = CommonCommand.DeserializeFromJson<ErrorMessage>(CommonCommand.ConvertByteArrayToString(response_command.Content, CodePage.UTF8)).Message;
              throw new Exception(error_message);
            }

            // 正常終了
            return new CommandResult { Status = CommandStatus.Succeeded };
          }
          else
          {
            logger.OutputLog(@"Connection has failed.", nameof(this.ProcessCommandRequest));

            status = CommandStatus.CommandFailure;
            throw new Exception(@"Connection has failed.");
          }
        }
      }
      catch (Exception ex)
      {
        logger.OutputLog(ex.Message, nameof(this.ProcessCommandRequest));
        return new CommandResult { Status = status, ErrorMessage = ex.Message };
      }
      finally
      {
        logger.OutputLog(@"Request processing from device is terminated.", nameof(this.ProcessCommandRequest));
      }
    }

    #endregion
  }
}
