/*
 * Exits if another copy of the app is already running. Otherwise it registers services, starts the
 * USB control service on a background task and runs the Cocoa event loop on the main thread.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;

namespace USBAppControlService
{
    internal static class MainClass
    {
        static System.Threading.Tasks.Task serviceTask;

        static void Main (string[] args)
		{
            NSApplication.Init();
            var processArray = NSRunningApplication.GetRunningApplications(NSBundle.MainBundle.BundleIdentifier);
            //多重起動チェック
            if (processArray.Count() > 1)
            {
                return;
            }
            SetUp.DoSetUp();
            serviceTask = System.Threading.Tasks.Task.Run(()=>{
                var service = new USBAppControlService();
                service.Start(args);
            });
            // NSApplication.Main blocks for the life of the app, which is why the service task is
            // started before it.
            NSApplication.Main(args);
        }
    }  
}
