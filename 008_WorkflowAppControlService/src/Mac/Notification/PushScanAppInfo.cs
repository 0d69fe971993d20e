/*
 * Reads an app's push-scan plist into PushScanAppInfo: the app path, the supported-device database
 * path, and a keyed set of PushScanInfo entries. Each entry is parsed from its nested dictionary
 * by PushScanInfoParser. An unreadable file gives null; absent keys leave properties at their
 * defaults.
 */
using Foundation;
using System.Collections.Generic;
using WorkflowAppControlService.Mac.Plist;
using WorkflowCommand.Common;

namespace WorkflowAppControlService.Mac.Notification
{
    /// <summary>
    /// PushScanInfoDict is keyed by the entry keys found under kPushScanInfo in the plist.
    /// </summary>
    public class PushScanAppInfo
    {
        public string AppPath { get; set; }
        public Dictionary<string, PushScanInfo> PushScanInfoDict { get; set; }
        public string SupportDeviceDBPath { get; set; }
    }

    public static class PushScanAppInfoParser
    {
        public static PushScanAppInfo ParseFrom(string plistPath)
        {
            var dict = NSDictionary.FromFile(plistPath);
            // A missing or unreadable file, or one that is not a dictionary plist, yields null;
            // callers treat that as no app info.
            if (dict == null)
            {
                return null;
            }

            var ret = new PushScanAppInfo();
            NSString filedValue;
            // Absent keys leave AppPath and SupportDeviceDBPath null; AppLauncher later builds a
            // URL from AppPath.
            if (dict.TryGetValue("kAppPath", out filedValue))
            {
                ret.AppPath = filedValue;
            }
            if (dict.TryGetValue("kSupportDeviceDBPath", out filedValue))
            {
                ret.SupportDeviceDBPath = filedValue;
            }

            // The dictionary is always created, so callers get an empty one rather than null when
            // kPushScanInfo is absent.
            ret.PushScanInfoDict = new Dictionary<string, PushScanInfo>();
            NSDictionary pushScanInfoDict;
            if (dict.TryGetValue("kPushScanInfo", out pushScanInfoDict))
            {
                foreach (NSString key in pushScanInfoDict.Keys)
                {
                    if (key == null)
                    {
                        continue;
                    }

                    NSDictionary pushScanInfoNSDict;
                    // Keys whose value cannot be read as a dictionary are skipped without failing
                    // the whole parse.
                    if (!pushScanInfoDict.TryGetValue(key, out pushScanInfoNSDict))
                    {
                        continue;
                    }

                    var result = PushScanInfoParser.ParseFrom(pushScanInfoNSDict);
                    // An entry that throws during parsing comes back null and is left out, while
                    // the other entries are kept.
                    if (result != null)
                    {
                        ret.PushScanInfoDict[key] = result;
                    }
                }
            }   
            return ret;
        }
    }

    public class PushScanInfo
    {
        public bool Pass { get; set; }
        public Protocol Protocol { get; set; }
        public string Dev { get; set; }
        public string DeviceURI { get; set; }
        public string Disp { get; set; }
        public string IP { get; set; }
        public string Node { get; set; }
        public string MDNSName { get; set; }
        public string SerialNo { get; set; }
    }

    public static class PushScanInfoParser
    {
        /// <summary>
        /// Fills a PushScanInfo from one nested dictionary; any exception during the lookups
        /// returns null for that entry only.
        /// </summary>
        public static PushScanInfo ParseFrom(NSDictionary dict)
        {
            try
            {
                var ret = new PushScanInfo();
                NSNumber number;
                // Without bPass, Pass stays false; without nProtocol, Protocol keeps its default
                // value.
                if (dict.TryGetValue("bPass", out number))
                {
                    ret.Pass = number.BoolValue;
                }
                if (dict.TryGetValue("nProtocol", out number))
                {
                    var value = number.Int32Value;
                    // Enum.ToObject does not check the value, so an integer with no named member,
                    // such as 7, is kept as (Protocol)7.
                    ret.Protocol = (Protocol)System.Enum.ToObject(typeof(Protocol), value);
                }

                NSString filedValue;
                if (dict.TryGetValue("sDev", out filedValue))
                {
                    ret.Dev = filedValue;
                }
                if (dict.TryGetValue("sDeviceURI", out filedValue))
                {
                    ret.DeviceURI = filedValue;
                }
                if (dict.TryGetValue("sDisp", out filedValue))
                {
                    ret.Disp = filedValue;
                }
                if (dict.TryGetValue("sIP", out filedValue))
                {
                    ret.IP = filedValue;
                }
                if (dict.TryGetValue("sNode", out filedValue))
                {
                    ret.Node = filedValue;
                }
                if (dict.TryGetValue("smDNSName", out filedValue))
                {
                    ret.MDNSName = filedValue;
                }
                if (dict.TryGetValue("sSerialNo", out filedValue))
                {
                    ret.SerialNo = filedValue;
                }
                return ret;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
