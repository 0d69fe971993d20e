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
                default:
                    Console.WriteLine("usage: dotnet run --project examples -- usb");
                    break;
            }
        }
    }
}
