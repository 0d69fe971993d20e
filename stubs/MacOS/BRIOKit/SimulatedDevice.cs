// Part of the stand-in for the devices behind the USB device library. A device is a subfolder of
// BRIOKIT_DEVICES holding device.plist (vendorId, productId, locationId, serialNumber, productName,
// vendorName, hasPrinter, hasScanner, hasWorkflow, hasHttpOverUSB, buttonRegistration, and
// optionally interfaces and extraInfo {msVendorCode, deviceId}). For each service (print, scan,
// workflow), <service>.from-device holds the bytes the device sends, consumed by reads, and the
// host's writes are appended to <service>.from-host. A workflow request is pending while
// workflow.from-device is not empty; the workflow service status the host puts is written to
// workflow.status. Removing device.plist detaches the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Foundation;

namespace BRIOKitStandIn
{
    internal class SimulatedDevice : NSMutableDictionary
    {
        private string folder;

        internal static List<SimulatedDevice> All()
        {
            var root = Environment.GetEnvironmentVariable("BRIOKIT_DEVICES");
            var devices = new List<SimulatedDevice>();
            if (root == null || !Directory.Exists(root))
            {
                return devices;
            }
            foreach (var folder in Directory.GetDirectories(root).OrderBy((f) => f, StringComparer.Ordinal))
            {
                var plist = NSDictionary.FromFile(Path.Combine(folder, "device.plist"));
                if (plist == null)
                {
                    continue;
                }
                var device = new SimulatedDevice() { folder = folder };
                foreach (var pair in plist.Entries)
                {
                    device.Entries[pair.Key] = pair.Value;
                }
                device["interfaces"] = device["interfaces"] ?? new NSMutableArray();
                if (device["extraInfo"] is NSDictionary extraInfo)
                {
                    extraInfo["deviceIdDictionary"] = ParseDeviceId(extraInfo["deviceId"]?.ToString() ?? "");
                }
                devices.Add(device);
            }
            return devices;
        }

        /// <summary>
        /// An IEEE 1284 device ID such as "MFG:Maker;MDL:Model;" as a dictionary.
        /// </summary>
        private static NSMutableDictionary ParseDeviceId(string deviceId)
        {
            var dictionary = new NSMutableDictionary();
            foreach (var field in deviceId.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var split = field.IndexOf(':');
                if (split > 0)
                {
                    dictionary[field.Substring(0, split).Trim()] = new NSString(field.Substring(split + 1));
                }
            }
            return dictionary;
        }

        internal int Number(string key)
        {
            return (this[key] as NSNumber)?.Int32Value ?? 0;
        }

        internal bool Attached => File.Exists(Path.Combine(folder, "device.plist"));

        internal string PathOf(string name)
        {
            return Path.Combine(folder, name);
        }

        internal bool WorkflowRequestPending
        {
            get
            {
                var file = new FileInfo(PathOf("workflow.from-device"));
                return file.Exists && file.Length > 0;
            }
        }

        internal void WriteServiceStatus(string status)
        {
            File.WriteAllText(PathOf("workflow.status"), status);
        }
    }

    /// <summary>
    /// A print, scan or workflow service of a device; an open service holds an exclusive lock on
    /// <service>.lock, so a second open, from this or another process, is refused.
    /// </summary>
    internal unsafe class ServiceObject : NSObject
    {
        private readonly string kind;

        private FileStream openLock;

        internal SimulatedDevice Device;

        internal ServiceObject(string className)
        {
            kind = className.Replace("BRUSB", "").Replace("Service", "").ToLowerInvariant();
        }

        internal int Open()
        {
            if (Device == null || !Device.Attached)
            {
                return Messenger.NoDevice;
            }
            try
            {
                openLock = openLock ?? new FileStream(Device.PathOf(kind + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return Messenger.Success;
            }
            catch (IOException)
            {
                return Messenger.ExclusiveAccess;
            }
        }

        internal int Close()
        {
            if (openLock == null)
            {
                return Messenger.NotOpen;
            }
            openLock.Dispose();
            openLock = null;
            return Messenger.Success;
        }

        /// <summary>
        /// Tries once and then retryCount more times, interval ms apart.
        /// </summary>
        internal int Read(byte* buffer, uint* size, uint retryCount, uint interval)
        {
            for (uint attempt = 0; openLock != null; attempt++)
            {
                if (!Device.Attached)
                {
                    return Messenger.NoDevice;
                }
                var data = Take(Device.PathOf(kind + ".from-device"), (int)*size);
                if (data.Length > 0)
                {
                    new Span<byte>(data).CopyTo(new Span<byte>(buffer, data.Length));
                    *size = (uint)data.Length;
                    return Messenger.Success;
                }
                if (attempt >= retryCount)
                {
                    *size = 0;
                    return Messenger.Timeout;
                }
                System.Threading.Thread.Sleep((int)interval);
            }
            return Messenger.NotOpen;
        }

        internal int Write(byte* buffer, uint size)
        {
            if (openLock == null)
            {
                return Messenger.NotOpen;
            }
            if (!Device.Attached)
            {
                return Messenger.NoDevice;
            }
            using (var file = new FileStream(Device.PathOf(kind + ".from-host"), FileMode.Append, FileAccess.Write, FileShare.None))
            {
                file.Write(new ReadOnlySpan<byte>(buffer, (int)size));
            }
            return Messenger.Success;
        }

        /// <summary>
        /// Removes and returns up to count bytes from the front of the file.
        /// </summary>
        private static byte[] Take(string path, int count)
        {
            if (!File.Exists(path))
            {
                return new byte[0];
            }
            using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var all = new byte[file.Length];
                file.ReadExactly(all);
                var taken = all.Take(count).ToArray();
                file.SetLength(0);
                file.Write(all, taken.Length, all.Length - taken.Length);
                return taken;
            }
        }
    }
}
