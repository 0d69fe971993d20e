/*
 * Entry point: initialises AppKit and exits when another process with this bundle identifier runs.
 * Otherwise it registers services through SetUp, starts WorkflowAppControlService on a thread-pool
 * task, and then hands the main thread to the AppKit run loop.
 */
using AppControl.Mac;
using System;
using System.Linq;
using System.Threading.Tasks;
using WorkflowAppControlService.Mac.Impl;

namespace WorkflowAppControlService.Mac
{
    static class MainClass
    {
        static Task serviceTask;

        static void Main(string[] args)
        {
            AppKit.NSApplication.Init();

            var processes = AppKit.NSRunningApplication.GetRunningApplications(Foundation.NSBundle.MainBundle.BundleIdentifier);
            // The list includes this process, so more than one entry means a second instance.
            if (processes.Count() > 1)
            {
                return;
            }

            SetUp.DoSetUp();

            serviceTask = Task.Run(() =>
            {
                var service = new WorkflowAppControlService();
                service.Start();
                return;
            });

            AppKit.NSApplication.Main(args);
        }
    }
}
