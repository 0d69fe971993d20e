/*
 * Builds a throwaway folder of simulated USB devices under the temp directory, points the devices
 * environment variable at it, and deletes it again on Dispose. Each Add writes one subfolder
 * holding a device.plist with the given ids and flags.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A BRIOKIT_DEVICES folder of simulated USB devices, removed on Dispose.
    /// </summary>
    internal class DeviceFolder : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each instance its own root.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "briokit-" + Guid.NewGuid().ToString("N"));

        internal DeviceFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("BRIOKIT_DEVICES", Root);
        }

        /// <summary>
        /// Ids are written as decimal integers, so vendor 0x1234 appears as 4660; a null serial
        /// leaves out the serialNumber key, and extra is inserted raw at the end of the dict.
        /// </summary>
        internal string Add(string name, int vendorId, int productId, string serial, bool workflow = true, string extra = "")
        {
            var folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "device.plist"), $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict>
<key>vendorId</key><integer>{vendorId}</integer><key>productId</key><integer>{productId}</integer>
<key>locationId</key><integer>336592896</integer>{(serial == null ? "" : $"<key>serialNumber</key><string>{serial}</string>")}
<key>productName</key><string>Model {name}</string><key>vendorName</key><string>Vendor</string>
<key>hasPrinter</key><true/><key>hasScanner</key><false/><key>hasWorkflow</key><{(workflow ? "true" : "false")}/>
<key>hasHttpOverUSB</key><false/><key>buttonRegistration</key><integer>2</integer>{extra}
</dict></plist>");
            return folder;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
