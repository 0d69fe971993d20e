/*
 * Picks an example from the first argument. "usb" runs the USB example, and "imaging" runs the
 * imaging example in the folder named by the second argument, or "imaging-example" when there is
 * none. Anything else, or no argument, prints usage.
 */
using System;

namespace Examples
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "usb":
                    UsbExample.Run();
                    break;
                case "imaging":
                    ImagingExample.Run(args.Length > 1 ? args[1] : "imaging-example");
                    break;
                default:
                    Console.WriteLine("usage: dotnet run --project examples -- usb | imaging [FOLDER]");
                    break;
            }
        }
    }
}
