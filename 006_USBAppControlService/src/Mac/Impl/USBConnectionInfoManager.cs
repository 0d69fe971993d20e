/*
 * Keeps a persistent list of known USB devices in a property list file under the user's
 * Application Support folder, inside a subfolder named after the main bundle identifier. Each
 * device is stored as a dictionary of four strings: ID, vendor ID, product ID and serial. Add and
 * Remove each load the whole list, change it in memory and write the whole list back, matching
 * entries by ID alone. Loading returns an empty list when the file cannot be read, and skips
 * entries that are missing a key.
 */
using System;
using USBAppControlService.Interface;
using WorkflowCommand.Common;
using Foundation;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using AppControl;
using AppControl.Interface;

namespace USBAppControlService.Mac.Impl
{
    public class USBConnectionInfoManager : IUSBConnectionInfoManager
    {
        readonly ILogger logger;

        /// <summary>
        /// Each key getter returns a new NSString. ConvertToConnectionInfo casts them back to plain
        /// strings for lookup, so reading and writing use the same "k..." names.
        /// </summary>
        static NSString IDKey
        {
            get
            {
                return new NSString("kID");
            }
        }
        static NSString VendorIDKey
        {
            get
            {
                return new NSString("kVendorID");
            }
        }
        static NSString ProductIDKey
        {
            get
            {
                return new NSString("kProductID");
            }
        }
        static NSString SerialKey
        {
            get
            {
                return new NSString("kSerial");
            }
        }

        /// <summary>
        /// Every read of this path also creates the app folder if it is missing, so the first save
        /// needs no separate setup.
        /// </summary>
        string ConnectionInfoPlistPath
        {
            get
            {
                var dirPath = CreateAppDirIfNeeded();
                var connectionInfoPath = Path.Combine(dirPath, "connectionInfoArray.plist");
                return connectionInfoPath;
            }
        }

        static string CreateAppDirIfNeeded()
        {
            NSError error;
            var dir = Foundation.NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User, null, false, out error);
            if (error != null)
            {
                return null;
            }
            var appIdFolderPath = new DirectoryInfo(System.IO.Path.Combine(dir.FilePathUrl.Path, NSBundle.MainBundle.BundleIdentifier));
            if (!appIdFolderPath.Exists)
            {
                appIdFolderPath.Create();
            }
            return appIdFolderPath.FullName;
        }

        public USBConnectionInfoManager()
        {
            // The logger is resolved from DIContainer here, so ILogger must be registered before
            // this class is constructed.
            logger = DIContainer.GetInstance<ILogger>();
        }

        public void AddConnectionInformation(USBConnectionInformation addDevice)
        {
            logger.OutputLog(String.Format("In Add ConnectionInformationToRegistry {0}/{1} - {2}", addDevice.VendorID, addDevice.ProductID, addDevice.SerialNumber));
            try
            {
                var lists = this.LoadConnectionInformation();
                // A device whose ID is already stored is left unchanged and the file is not
                // rewritten. The other fields are not compared, so a new serial under an existing
                // ID is not saved.
                if (!lists.Any((device) => device.ID.Equals(addDevice.ID, StringComparison.InvariantCulture)))
                {
                    lists.Add(addDevice);
                    this.SaveConnectionInformation(lists);
                }
            }
            catch(Exception e)
            {
                // A failure in loading or saving is logged and not rethrown, so the caller gets no
                // sign that the list was not updated.
                logger.OutputLog(e.Message);
            }
        }

        public List<USBConnectionInformation> LoadConnectionInformation()
        {
            logger.OutputLog("In LoadConnectionInformation");
            NSArray array;
            lock (this)
            {
                array = NSArray.FromFile(this.ConnectionInfoPlistPath);
            }
            // NSArray.FromFile returns null when the file does not exist yet, for example before
            // the first save, and in that case an empty list is returned.
            if (array == null)
            {
                logger.OutputLog("Conneciton Dict array is null " + this.ConnectionInfoPlistPath);
                return new List<USBConnectionInformation>();
            }

            var resultArray = new List<USBConnectionInformation>();
            for (nuint i = 0; i < array.Count; i++)
            {
                var obj = array.GetItem<NSDictionary>(i);
                var opeInfo = this.ConvertToConnectionInfo(obj);
                // An entry that fails conversion is dropped without logging, so the returned list
                // can be shorter than the stored array.
                if (opeInfo != null)
                {
                    resultArray.Add(opeInfo);
                    logger.OutputLog(String.Format(" From InfoPlist {0}/{1} - {2}", opeInfo.VendorID, opeInfo.ProductID, opeInfo.SerialNumber));
                }
            }
            return resultArray;
        }

        public void RemoveConnectionInformation(USBConnectionInformation removeDevice)
        {
            logger.OutputLog(String.Format("In RemoveConnectionInformationToRegistry {0}/{1} - {2}", removeDevice.VendorID, removeDevice.ProductID, removeDevice.SerialNumber));
            try
            {
                var lists = this.LoadConnectionInformation();
                // Only the first entry with a matching ID is removed. Add keeps IDs unique, so
                // normally there is at most one match.
                var remove = lists.FirstOrDefault((device) => device.ID.Equals(removeDevice.ID, StringComparison.InvariantCulture));
                if (remove != null)
                {
                    lists.Remove(remove);
                    SaveConnectionInformation(lists);
                }
            }
            catch (Exception e)
            {
                logger.OutputLog(e.Message);
            }
        }

        public void SaveConnectionInformation(List<USBConnectionInformation> lists)
        {
            try
            {
                logger.OutputLog("In SaveConnectionInformation");
                // The whole array is rebuilt from the list passed in, so the file mirrors exactly
                // that list, and an empty list writes an empty array.
                NSMutableArray array = new NSMutableArray();
                foreach (var device in lists)
                {
                    var dict = new NSMutableDictionary();
                    dict[IDKey] = new NSString(device.ID);
                    // Vendor and product IDs are written as decimal strings: VendorID 1234 becomes
                    // "1234", and ConvertToConnectionInfo parses it back with int.Parse.
                    dict[VendorIDKey] = new NSString(device.VendorID.ToString());
                    dict[ProductIDKey] = new NSString(device.ProductID.ToString());
                    dict[SerialKey] = new NSString(device.SerialNumber);
                    array.Add(dict);
                    logger.OutputLog(String.Format("  {0}/{1} - {2}", device.VendorID, device.ProductID, device.SerialNumber));
                }

                // The same instance lock as the read in LoadConnectionInformation keeps a load and
                // a write on this manager from running at once.
                lock (this)
                {
                    // Written atomically, so a failure part-way leaves the previous file in place.
                    array.WriteToFile(this.ConnectionInfoPlistPath, true);
                }
            }
            catch(Exception e)
            {
                logger.OutputLog(e.Message);
            }
        }
        /// <summary>
        /// Returns null when the dictionary is null or any of the four keys is missing, which makes
        /// LoadConnectionInformation skip that entry.
        /// </summary>
        private USBConnectionInformation ConvertToConnectionInfo(NSDictionary connectionInfoDict)
        {
            if (connectionInfoDict == null)
            {
                return null;
            }

            USBConnectionInformation connectionInfo = new USBConnectionInformation();
            NSString value;
            if (!NSDictionaryExtension.TryGetValue<NSString>(connectionInfoDict, (string)IDKey, out value))
            {
                return null;
            }
            connectionInfo.ID = (string)value;

            if (!NSDictionaryExtension.TryGetValue<NSString>(connectionInfoDict, (string)VendorIDKey, out value))
            {
                return null;
            }
            // int.Parse throws on a value that is not an integer. Add and Remove catch that in
            // their own handlers.
            connectionInfo.VendorID = int.Parse((string)value);

            if (!NSDictionaryExtension.TryGetValue<NSString>(connectionInfoDict, (string)ProductIDKey, out value))
            {
                return null;
            }
            connectionInfo.ProductID = int.Parse((string)value);

            if (!NSDictionaryExtension.TryGetValue<NSString>(connectionInfoDict, (string)SerialKey, out value))
            {
                return null;
            }
            connectionInfo.SerialNumber = (string)value;

            return connectionInfo;
        }
    }

}
