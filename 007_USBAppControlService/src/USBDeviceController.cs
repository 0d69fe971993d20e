/*
 * Keeps a list of registered USB devices and, on a background thread, runs one command service
 * server for each registered device that is attached and supports a workflow function.
 * Registrations arrive as events from an inter-service named pipe server and go through AddDevice
 * and RemoveDevice, which update the in-memory list and the persisted store under one lock. Once a
 * second the polling thread copies that list under the same lock, starts servers for newly usable
 * devices and stops those whose device is gone or unregistered. StartContoller launches the thread
 * and the pipe server; StopController ends the loop, waits for the thread, then stops the pipe
 * server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppControl;
using AppControl.Extension.Service;
using AppControl.Interface;
using AppControl.InterService;
using USBAppControlService.Interface;
using WorkflowCommand.Common;

namespace USBAppControlService
{
    /// <summary>
    /// USBデバイスの接続状況を元にコマンドサービスサーバーを起動するコントローラー
    /// </summary>
    public class USBDeviceController
    {
        /// <summary> USBの状態チェック間隔(1秒) </summary>
        private static int DeviceCheckTime = 1000;

        /// <summary>
        /// コネクション情報管理機能
        /// </summary>
        private readonly IUSBConnectionInfoManager connectionInfoManager;

        /// <summary>
        /// USBデバイス管理機能
        /// </summary>
        private readonly IUSBDeviceManager usbDeviceManager;

        /// <summary>
        /// ロガー
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// コントローラースレッド
        /// </summary>
        private Thread _controller = null;

        /// <summary>
        /// コントローラー処理状態
        /// </summary>
        private bool _inProcessing = false;

        /// <summary>
        /// コントローラー起動状態
        /// </summary>
        private bool _controllerStarted = false;

        /// <summary>
        /// デバイスリスト
        /// </summary>
        private List<USBConnectionInformation> _connections = new List<USBConnectionInformation>();

        /// <summary>
        /// 調停用オブジェクト
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// 他サービス間通信用
        /// </summary>
        private AppControlNamedPipeServer _pipeServer = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public USBDeviceController()
        {
            // The three collaborators are resolved once here and kept for the controller's
            // lifetime; device queries, persistence and logging all go through them.
            connectionInfoManager = DIContainer.GetInstance<IUSBConnectionInfoManager>();
            usbDeviceManager = DIContainer.GetInstance<IUSBDeviceManager>();
            logger = DIContainer.GetInstance<ILogger>();
        }

        /// <summary>
        ///  接続端末情報の追加
        /// </summary>
        /// <param name="info"></param>
        public void AddDevice(USBConnectionInformation info)
        {
            // The lock makes this check-and-add one atomic step against RemoveDevice, other
            // registration events and the polling thread's snapshot. The persisted store is
            // updated inside the lock, so the stored list and the in-memory list change together.
            lock (_lockObj)
            {
                // 既にリストにある場合は処理しない
                foreach(USBConnectionInformation item in _connections)
                {
                    // A device is identified by vendor ID, product ID and serial number, with the
                    // serial compared case-insensitively. For example, registering
                    // 0x1234/0x0001/"ab12" while 0x1234/0x0001/"AB12" is listed changes neither
                    // the list nor the store.
                    if(item.VendorID == info.VendorID && item.ProductID == info.ProductID &&
                       string.Equals(item.SerialNumber, info.SerialNumber, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        return;
                    }
                }

                // 親服者へのレスポンス保留中にコントローラーの処理が走らないようにリストに追加
                _connections.Add(info);

                // 接続端末情報の更新
                connectionInfoManager.AddConnectionInformation(info);

            }
        }

        /// <summary>
        /// 接続端末情報の削除
        /// </summary>
        /// <param name="info"></param>
        public void RemoveDevice(USBConnectionInformation info)
        {
            // Only the first matching entry is removed from the in-memory list. The store is then
            // asked to remove the entry whether or not a match was found, all under the lock.
            lock (_lockObj) 
            {
                //. リストから対象コネクションを削除
                int counter = _connections.Count;
                // The count is read once before the loop, which is why the loop must stop right
                // after a removal.
                for ( int i = 0; i < counter; i++ ) 
                {
                    USBConnectionInformation item = _connections[i];
                    if (item.VendorID == info.VendorID && item.ProductID == info.ProductID &&
                        string.Equals(item.SerialNumber, info.SerialNumber, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        _connections.RemoveAt(i);
                        // Without the break, removing index 0 of three entries would let the loop
                        // go on to index 2 of a list that now holds two, and throw.
                        break;
                    }
                }

                // 接続端末情報の更新
                connectionInfoManager.RemoveConnectionInformation(info);
            }
        }

        /// <summary>
        /// コントローラースレッド起動
        /// </summary>
        public void StartContoller()
        {
            // The started flag makes repeated calls do nothing until StopController clears it.
            // _inProcessing is set before the thread starts, so the polling loop sees true on its
            // first check.
            if (!_controllerStarted)
            {
                // コントローラースレッドの作成
                if (_controller == null)
                {
                    // メインスレッドを処理中に
                    _inProcessing = true;

                    // コントローラーの起動
                    _controller = new Thread(new ThreadStart(ManageCommandServiceServer));

                    // コントローラースレッドの開始
                    _controller.Start();
                }

                // 他サービス間通信機能の起動
                if(_pipeServer == null)
                {
                    // The handler is attached before the pipe server starts, so every registration
                    // command the server receives reaches AddDevice or RemoveDevice.
                    USBInterServicePlugin plugin = new USBInterServicePlugin();
                    plugin.DeviceRegistrationChanged += Plugin_DeviceRegistrationChanged;

                    _pipeServer = new AppControlNamedPipeServer(Definition.USBControlPipeName);
                    _pipeServer.RegisterServicePlugin(Definition.USBControlServicePluginNumber, plugin);
                    _pipeServer.StartServer();
                }

                // This is set only after both parts are launched, so an exception in either leaves
                // it false.
                _controllerStarted = true;
            }
        }

        /// <summary>
        /// コントローラースレッドの終了
        /// </summary>
        public void StopController()
        {
            if (_controllerStarted)
            {
                // コントローラースレッドの終了
                if (_controller != null)
                {
                    // メインスレッドをスレッドの終了待ち
                    _inProcessing = false;
                    // Clearing _inProcessing ends the loop after its current pass and a sleep of
                    // up to one second. Join then also waits for the thread's finally block to
                    // stop every device server.
                    _controller.Join();
                    _controller = null;
                }

                // 他サービス間通信機能の停止
                if (_pipeServer != null)
                {
                    // The inter-service pipe is stopped only after the polling thread has ended.
                    _pipeServer.StopServer();
                    _pipeServer = null;
                }

                // Clearing the flag, together with both references reset to null, lets a later
                // StartContoller create a fresh thread and a fresh pipe server.
                _controllerStarted = false;
            }
        }

        /// <summary>
        /// コマンドサービスサーバの制御
        /// </summary>
        private void ManageCommandServiceServer()
        {
            // サーバリスト
            Dictionary<string, USBCommandServiceServer> serviceServers = new Dictionary<string, USBCommandServiceServer>();

            // An exception in one pass is logged and the next pass runs; one that ends the loop
            // is logged, and the finally block then stops every server that was started.
            try
            {
                // 接続端末情報の初期値読み込み
                lock (_lockObj)
                {
                    // The persisted list replaces the in-memory one once, when the thread starts,
                    // so devices registered in earlier runs are polled again.
                    _connections = connectionInfoManager.LoadConnectionInformation();
                }

                while (_inProcessing)
                {
                    try
                    {
                        // 商策用情報リストの更新
                        List<USBConnectionInformation> connections = null;
                        lock (_lockObj)
                        {
                            // Polling works on a copy, so device queries run without holding the
                            // lock and never block AddDevice or RemoveDevice.
                            connections = new List<USBConnectionInformation>(_connections);
                        }

                        // サーバーの起動/終了制御
                        foreach(USBConnectionInformation item in connections)
                        {
                            // Servers are keyed by each entry's ID using the dictionary's default,
                            // case-sensitive comparer.
                            if(!serviceServers.ContainsKey(item.ID))
                            {
                                //　サーバーを起動
                                if(usbDeviceManager.FindDevice(item.VendorID, item.ProductID, item.SerialNumber) && 
                                   (usbDeviceManager.IsWorkflowFunctionSupported(item.VendorID, item.ProductID, item.SerialNumber) ||
                                    usbDeviceManager.IsButtonWorkflowFunctionSupported(item.VendorID, item.ProductID, item.SerialNumber)))
                                {
                                    // コマンドサービスサーバを起動する
                                    var plugin = new USBAppControlPlugin();
                                    // The server is given a callback that forwards a vendor,
                                    // product and serial to IsWorkflowFunctionRequested.
                                    var server = new USBCommandServiceServer(item.VendorID, item.ProductID, item.SerialNumber,
                                                                    (v,p,s)=>
                                                                    {
                                                                        return usbDeviceManager.IsWorkflowFunctionRequested(v,p,s);
                                                                    });
                                    server.RegisterServicePlugin(Definition.DeviceServicePluginNumber, plugin);
                                    server.StartServer();
                                    // A device that is absent, or supports neither workflow nor
                                    // button workflow, gets no entry, so it is checked again on
                                    // the next pass.
                                    serviceServers.Add(item.ID, server);
                                }
                            }
                            else
                            {
                                //　サーバーを終了
                                if(!usbDeviceManager.FindDevice(item.VendorID, item.ProductID, item.SerialNumber))
                                {
                                    // Once a server is running, it is stopped here only when its
                                    // device is no longer found; the device's workflow support is
                                    // not checked again.
                                    serviceServers[item.ID].StopServer();
                                    serviceServers.Remove(item.ID);
                                }
                            }
                        }

                        //　起動中のサーバーとの同期
                        List<string> ids = new List<string>(serviceServers.Keys);
                        // The keys are copied first because servers are removed from the
                        // dictionary inside this loop.
                        foreach(string id in ids)
                        {
                            // This stops servers whose registration has gone from the snapshot,
                            // even if the device is still attached. The comparison here ignores
                            // case, unlike the dictionary lookup.
                            if( connections.Where(e => string.Equals(e.ID, id, System.StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
                            {
                                //　サーバー終了
                                serviceServers[id].StopServer();
                                serviceServers.Remove(id);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        logger.OutputLog(ex.ToString());
                    }

                    // The sleep also follows a failed pass, so a persistent error is retried and
                    // logged once per second rather than in a tight loop.
                    Thread.Sleep(DeviceCheckTime);
                }
            }
            catch (System.Exception ex)
            {
                logger.OutputLog(ex.ToString());
            }
            finally
            {
                // Stopping is attempted for each server; an exception from one is logged and the
                // servers after it are still stopped.
                // 起動されているサーバーの終了
                foreach (USBCommandServiceServer server in serviceServers.Values)
                {
                    try
                    {
                        server.StopServer();
                    }
                    catch (System.Exception ex)
                    {
                        logger.OutputLog(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 他サービス間通信機能からのデバイス情報変更を受信
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Plugin_DeviceRegistrationChanged(object sender, USBInterServicePlugin.DeviceRegistrationChangedEventArgs e)
        {
            // The event is raised from the plugin's command handling, so the reply to a
            // registration command is built only after AddDevice or RemoveDevice has returned.
            switch (e.State)
            {
                case USBInterServicePlugin.DeviceRegistration.Register:
                    AddDevice(e.DeviceInfo);
                    break;

                case USBInterServicePlugin.DeviceRegistration.Unregister:
                    RemoveDevice(e.DeviceInfo);
                    break;
            }
        }
    }
}
