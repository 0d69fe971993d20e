/*
 * Walks the enumerated devices, printing each one's vendor and product IDs as four-digit hex, its
 * serial, names and capability flags. At the first device whose USB object reports a workflow
 * service, it opens a workflow connection, sends a UTF-8 greeting, prints the reply and stops, so
 * later devices are never printed.
 */
using System;
using System.Text;
using Norvirex.Common.DeviceControl;
using Norvirex.IO;

namespace Examples
{
    /// <summary>
    /// Norvirex.IO (004): lists the USB devices with their capabilities, then writes to and reads
    /// from the workflow service of the first device that has one.
    /// </summary>
    internal static class UsbExample
    {
        internal static void Run()
        {
            foreach (var device in BRIOKit.EnumerateDevices())
            {
                Console.WriteLine($"{device.VendorId:x4}:{device.ProductId:x4} {device.SerialNumber} \"{device.ProductName}\" by {device.VendorName}: " +
                    $"printer={BRIOKitService.getDeviceHasPrinter(device)} scanner={BRIOKitService.getDeviceHasScanner(device)} " +
                    $"workflow={BRIOKitService.getDeviceHasWorkflow(device)} buttons={BRIOKitService.getDeviceHasButtonRegistration(device)}");
                var usb = MacBrUSB.GetUSBDevice(device.VendorId, device.ProductId, device.SerialNumber, true, true);
                if (!usb.HasWorkflow)
                {
                    continue;
                }
                // The using block disposes the connection even when Write or Read throws.
                using (var connection = MacBrUSB.CreateWorkflowConnection(usb))
                {
                    connection.SetTimeout(1000, BrConnectionDirection.In);
                    var hello = Encoding.UTF8.GetBytes("hello from the host");
                    connection.Write(hello, 0, hello.Length);
                    var buffer = new byte[256];
                    // At most 256 bytes are taken in this one Read, and only the count returned is
                    // decoded, so a longer reply is cut short.
                    int count = connection.Read(buffer, 0, buffer.Length);
                    Console.WriteLine("  read from the workflow service: " + Encoding.UTF8.GetString(buffer, 0, count));
                }
                break;
            }
        }
    }
}
