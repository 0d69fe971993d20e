/*
 * Runs a background polling loop that serves commands arriving from one USB device. StartServer
 * launches a thread running ListenClient, which notifies the workflow socket that the service
 * started and then polls the pending-check callback once per cycle. When a request is pending, a
 * new socket is connected and handed to a CommandDispatcher built over the registered services.
 * The socket in use is kept in _socket so StopServer, after clearing the run flag, can dispose it
 * and then join the thread. The stop notification is sent from a finally block when the loop ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using AppControl.Extension.Interface;
using AppControl.Service;

namespace AppControl.Extension.Service
{
  /// <summary>
  /// USBCOMMANDコマンドサービスサーバクラス
  /// </summary>
  public class USBCommandServiceServer : CommandServiceServer
  {
    /// <summary>
    /// USBCOMMANDコマンドソケットファクトリ
    /// </summary>
    private readonly IUSBCommandSocketFactory usbCommandSocketFactory;

    /// <summary>
    /// USBWorkflowソケットクラス
    /// </summary>
    private readonly IUSBWorkflowSocket usbWorkflowSocket;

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
    /// 待ち受け用タイムアウト
    /// </summary>
    private static readonly int SERVER_WAIT_TIME = 100;

    /// <summary>
    /// スレッド
    /// </summary>
    private Thread _thread = null;

    /// <summary>
    /// スレッド開始要求
    /// </summary>
    private bool _threadStarted;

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
    /// コマンドソケット
    /// </summary>
    private IUSBCommandSocket _socket;

    /// <summary>
    /// コマンド要求確認メソッド
    /// </summary>
    private Func<int, int, string, bool> _pendingCheckFunc;

    /// <summary>
    /// 既定の容量を大きく超えた時にガベージコレクションが発生するするようにするための容量
    /// </summary>
    private static readonly int countNumForGC = 30;

    /// <summary>
    /// ガベージコレクションが発生するまでの通信回数
    /// </summary>
    private int countForRequest = 0;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="vendorID"></param>
    /// <param name="productID"></param>
    /// <param name="pendingCheckFunc"></param>
    public USBCommandServiceServer(int vendorID, int productID, string serial, Func<int, int, string, bool> pendingCheckFunc)
    {
      this._vendorID = vendorID;
      this._productID = productID;
      this._serial = serial;

      // May be null; IsRequestPending then treats every poll as pending.
      this._pendingCheckFunc = pendingCheckFunc;

      this.usbCommandSocketFactory = DIContainer.GetInstance<IUSBCommandSocketFactory>();
      // Both dependencies are resolved once here and shared by every loop cycle of the worker
      // thread.
      this.usbWorkflowSocket = DIContainer.GetInstance<IUSBWorkflowSocket>();
    }

    #region CommandServiceServer メンバー

    public override void StartServer()
    {
      // スレッド開始
      if (this._thread == null)
      {
        // Set before Start so the new thread's first loop check sees true; calling StartServer
        // while a thread exists does nothing.
        this._threadStarted = true;
        this._thread = new Thread(new ParameterizedThreadStart(this.ListenClient));
        this._thread.Start();
        logger.OutputLog(@"Start Server...", nameof(StartServer));
      }
    }

    public override void StopServer()
    {
      // スレッド終了
      if (this._thread != null)
      {
        this._threadStarted = false;
        try
        {
          // The flag is already cleared, so once the current dispatch ends the loop exits at its
          // next check; the socket in use is disposed before this thread waits in Join.
          if (this._socket != null)
          {
            this._socket.Dispose();
            this._socket = null;
          }
          this._thread.Join();
        }
        finally
        {
          // Cleared in finally even if Dispose or Join throws, so a later StartServer can launch a
          // new thread.
          this._thread = null;
          logger.OutputLog(@"Stop Server", nameof(StopServer));
        }
      }
    }

    #endregion


    /// <summary>
    /// コマンド要求待受スレッド
    /// </summary>
    /// <param name="state"></param>
    private void ListenClient(object state)
    {
      try
      {
        logger.OutputLog(@"Wait Workflow Commands request from device.", nameof(this.ListenClient));

        // Workflowのサービス状態確認
        this.usbWorkflowSocket.NotifyServiceStatusStart(this._vendorID, this._productID, this._serial);

        // The flag is read once per cycle, so a stop takes effect only after the current dispatch
        // and the following sleep finish.
        while (this._threadStarted && true)
        {
          // コマンド要求の確認
          if (this.IsRequestPending(this._vendorID, this._productID, this._serial))
          {
            // 通信路確立
            try
            {
              // Assigning to _socket as well lets StopServer reach this socket from the other
              // thread; both names refer to the same object disposed at the end of the block.
              using (var socket = this._socket = this.usbCommandSocketFactory.Create())
              using (var dispacher = new CommandDispatcher(this._dictServices))
              {
                // 子Agentへのタイムアウトの設定
                this._socket.SetTimeout(this.ReadWaitTime, ConnectionDirection.Receive);
                this._socket.SetTimeout(this.WriteWaitTime, ConnectionDirection.Send);

                // 子Agent 接続
                if (this._socket.Connect(this._vendorID, this._productID, this._serial))
                {
                  // 子Agentのコマンド 処理
                  dispacher.ProcessCommandSocket(this._socket);
                }
              }
            }
            catch (Exception ex)
            {
              // A failure on one connection is logged and polling continues with the next cycle.
              logger.OutputLog(ex.Message, nameof(this.ListenClient));
            }

            // 既定の容量を大きく超えた時にガベージコレクションが発生するためにガベージコレクション実行回数をカウント
            if (this.countForRequest++ > countNumForGC)
            {
              // The post-increment compares the old value, so counts 0 through 30 pass and the
              // collection runs when the old value is 31, on the 32nd pending cycle, after which
              // counting restarts from 0.
              this.countForRequest = 0;
              GC.Collect();
            }
          }

          // Sleeps after every cycle, pending or not, which sets how often the callback is polled.
          Thread.Sleep(SERVER_WAIT_TIME);
        }
      }
      catch (Exception ex)
      {
        // Reached when the start notification or code outside the per-connection catch throws; the
        // thread then ends and is not restarted here.
        logger.OutputLog(ex.Message, nameof(this.ListenClient));
      }
      finally
      {
        // Workflowのサービス状態更新
        this.usbWorkflowSocket.NotifyServiceStatusStop(this._vendorID, this._productID, this._serial);
      }
    }

    /// <summary>
    /// コマンド要求があるか確認する
    /// </summary>
    /// <param name="vendorID"></param>
    /// <param name="productID"></param>
    /// <param name="serial"></param>
    /// <returns>true：コマンド要求あり, false：コマンド要求なし</returns>
    private bool IsRequestPending(int vendorID, int productID, string serial)
    {
      // A null callback yields true, so the server then tries to connect on every cycle.
      return this._pendingCheckFunc?.Invoke(vendorID, productID, serial) ?? true;
    }
  }
}
