/*
 * Appends one line per call to usb_service_log.log in a DebugAppControl folder on the current
 * user's Desktop. It writes nothing when that folder does not exist, so creating the folder turns
 * logging on. Each call opens the file in append mode, writes and flushes the line, then closes
 * it, so no handle stays open between calls.
 */
using System;
using USBAppControlService.Interface;
using AppControl.Interface;
using System.IO;
using System.Text;

namespace USBAppControlService.Mac.Impl
{
    public class Logger : ILogger
    {
        /// <summary>
        /// The compiler fills callerName with the calling member's name, so a call from
        /// LoadConnectionInformation ends its line with "(LoadConnectionInformation)".
        /// </summary>
        public void OutputLog(string log, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // Locking the instance keeps lines from concurrent callers of the same Logger from
            // interleaving in the file.
            lock (this)
            {
                try
                {
                    var libraryPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    var dir = new DirectoryInfo(Path.Combine(libraryPath, "DebugAppControl"));
                    if (dir.Exists)
                    {
                        using (var stream = new FileInfo(Path.Combine(dir.FullName, "usb_service_log.log")).Open(FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                var now = DateTime.Now;
                                var b = new StringBuilder();
                                b.Append("[");
                                b.Append(now.ToString());
                                b.Append("] : ");
                                b.Append(log);
                                b.Append(" (");
                                b.Append(callerName);
                                b.Append(")");
                                writer.WriteLine(b.ToString());
                                writer.Flush();
                                
                            }
                        }
                    }
                }
                catch (Exception e)
                {
            
                }
            
            }
        }
    }
}
