/*
 * Keeps a list of connection entries in a plist file in the app directory, each saved as a
 * dictionary holding an ID, an IP address and a display name as strings. Adding and removing each
 * load the whole list, change it in memory, and save the whole list back. Load and save lock on
 * the instance only around the file access itself. Entries are matched by ID, ignoring case.
 */
using AppControl.Interface;
using Foundation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WorkflowAppControlService.Mac.Plist;
using WorkflowAppControlService.Interface;
using WorkflowCommand.Common;

namespace WorkflowAppControlService.Mac.Impl
{
	/// <summary>
	/// 接続情報の管理を行うクラス
	/// </summary>
	public class ConnectionInfoManager : IConnectionInfoManager
	{
        /// <summary>
        /// These dictionary keys are used by both save and load, and a new NSString is built on
        /// each access; if the key text changes on one side, saved entries stop loading.
        /// </summary>
        private static NSString IDKey { get { return new NSString("kID"); } }
        private static NSString IPAddressKey { get { return new NSString("kIPAddress"); } }
        private static NSString DisplayPCNameKey { get { return new NSString("kDisplayPCName"); } }

        /// <summary>
        /// 接続情報リスト (plistファイル) のパス
        /// </summary>
		private readonly string ConnectionInfoPlistPath;
        
		/// <summary>
		/// 本クラスのインスタンスを初期化
		/// </summary>
		public ConnectionInfoManager()
		{
			// The path is fixed at construction, and creating the app directory here gives later
			// saves a folder to write into.
			this.ConnectionInfoPlistPath = Path.Combine(AppDirectoryUtil.CreateAppDirIfNeeded(), "connectionInfoArray.plist");
		}

        /// <summary>
        /// 接続情報を一つ追加します
        /// </summary>
        public void AddConnectionInformation(NetworkConnectionInformation addDevice)
        {
            List<NetworkConnectionInformation> list = LoadConnectionInformation();
            // IDs compare ignoring case, so adding "abc" while "ABC" is stored changes nothing and
            // no save happens.
            bool isContain = list.Any((device) => device.ID.Equals(addDevice.ID, StringComparison.OrdinalIgnoreCase));
            if (!isContain)
            {
                list.Add(addDevice);
                SaveConnectionInformation(list);
            }
        }

        /// <summary>
        /// 接続情報リストを取得する
        /// </summary>
		public List<NetworkConnectionInformation> LoadConnectionInformation()
		{
            NSArray plist;
            lock (this)
            {
                // NSArray.FromFile yields null when the file is missing or cannot be read as an
                // array, which is handled just below.
                plist = NSArray.FromFile(this.ConnectionInfoPlistPath);
            }

            //存在しない場合は、空を返す
            if (plist == null)
            {
                return new List<NetworkConnectionInformation>();
            }

            //変換する
            List<NetworkConnectionInformation> connectionInfoList = new List<NetworkConnectionInformation>();
            // NSArray counts and indexes with nuint, hence the unsigned loop variable.
            for (nuint i = 0; i < plist.Count; i++)
            {
                NetworkConnectionInformation connectionInfo = ConvertToConnectionInfo(plist.GetItem<NSDictionary>(i));
                // Entries lacking any of the three keys come back null and are dropped, so one bad
                // entry does not fail the whole load.
                if (connectionInfo != null)
                {
                    connectionInfoList.Add(connectionInfo);
                }
            }

            return connectionInfoList;
        }

        private NetworkConnectionInformation ConvertToConnectionInfo(NSDictionary connectionInfoDict)
        {
            if (connectionInfoDict == null)
            {
                return null;
            }

            NetworkConnectionInformation connectionInfo = new NetworkConnectionInformation();

            NSString idValue;
            // The key is cast to string for the lookup, and the first missing value ends the
            // conversion with null.
            if (!connectionInfoDict.TryGetValue<NSString>((string)IDKey, out idValue))
            {
                return null;
            }
            connectionInfo.ID = (string)idValue;

            NSString ipAddressValue;
            if (!connectionInfoDict.TryGetValue<NSString>((string)IPAddressKey, out ipAddressValue))
            {
                return null;
            }
            connectionInfo.IPAddress = (string)ipAddressValue;

            NSString displayPCName;
            if (!connectionInfoDict.TryGetValue<NSString>((string)DisplayPCNameKey, out displayPCName))
            {
                return null;
            }
            connectionInfo.DisplayPCName = (string)displayPCName;
          
            return connectionInfo;
        }

        /// <summary>
        /// 接続情報の一つを削除する
        /// </summary>
        public void RemoveConnectionInformation(NetworkConnectionInformation removeDevice)
        {
            List<NetworkConnectionInformation> list = LoadConnectionInformation();
            // Only the first entry whose ID matches, ignoring case, is removed; when nothing
            // matches, the file is left untouched.
            var remove = list.FirstOrDefault((device) => device.ID.Equals(removeDevice.ID, StringComparison.OrdinalIgnoreCase));
            if (remove != null)
            {
                list.Remove(remove);
                SaveConnectionInformation(list);
            }
        }

        /// <summary>
        /// 保存する
        /// </summary>
		public void SaveConnectionInformation(List<NetworkConnectionInformation> lists)
		{
            // The whole file is rebuilt from the given list, so an empty list saves an empty array
            // and any stored entries not in the list are lost.
            NSMutableArray mutableDictArray = new NSMutableArray();
            foreach (NetworkConnectionInformation connectionInfo in lists)
            {
                NSMutableDictionary mutableDict = new NSMutableDictionary();
                // Each entry is written under the same three keys that ConvertToConnectionInfo
                // reads back.
                mutableDict[IDKey] = new NSString(connectionInfo.ID);
                mutableDict[IPAddressKey] = new NSString(connectionInfo.IPAddress);
                mutableDict[DisplayPCNameKey] = new NSString(connectionInfo.DisplayPCName);

                mutableDictArray.Add(mutableDict);
            }

            lock (this)
            {
                // Written atomically, so a failure part-way leaves the previous file in place.
                mutableDictArray.WriteToFile(this.ConnectionInfoPlistPath, true);
            }
		}
	}
}
