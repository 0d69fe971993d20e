// Stand-in for AppKit.NSApplication and NSRunningApplication of the Apple bindings. Init records
// this process under its bundle identifier in a folder shared by the processes of this machine;
// the record goes when the process ends. Main blocks until the process is stopped.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        internal static readonly string RunningFolder = Path.Combine(Path.GetTempPath(), "NSRunningApplication");

        public static void Init()
        {
            NSRunningApplication.Record(NSBundle.MainBundle.BundleIdentifier, Environment.ProcessId);
        }

        public static void Main(string[] args)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class NSRunningApplication : NSObject
    {
        public int ProcessIdentifier { get; internal set; }

        internal static void Record(string bundleId, int processId)
        {
            var record = Path.Combine(NSApplication.RunningFolder, bundleId, processId.ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(record));
            File.WriteAllText(record, Process.GetCurrentProcess().StartTime.Ticks.ToString());
            AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(record);
        }

        /// <summary>
        /// The live processes recorded under the bundle identifier.
        /// </summary>
        public static NSRunningApplication[] GetRunningApplications(string bundleId)
        {
            var folder = Path.Combine(NSApplication.RunningFolder, bundleId);
            if (!Directory.Exists(folder))
            {
                return new NSRunningApplication[0];
            }
            return Directory.GetFiles(folder).Where(IsAlive)
                .Select((f) => new NSRunningApplication() { ProcessIdentifier = int.Parse(Path.GetFileName(f)) }).ToArray();
        }

        /// <summary>
        /// The recorded process still runs: same id and start time.
        /// </summary>
        private static bool IsAlive(string record)
        {
            try
            {
                var process = Process.GetProcessById(int.Parse(Path.GetFileName(record)));
                // Start times read in two processes may differ by some milliseconds.
                return !process.HasExited && Math.Abs(process.StartTime.Ticks - long.Parse(File.ReadAllText(record))) < TimeSpan.TicksPerSecond;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
