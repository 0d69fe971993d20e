/*
 * Appends timestamped debug lines to a log file in a DebugAppControl folder on the desktop, but
 * only when that folder already exists; otherwise each call writes nothing.
 */
using AppControl.Interface;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO;

namespace WorkflowAppControlService.Mac.Impl
{
    /// <summary>
    /// Loggerクラス
    /// </summary>
    public class Logger : ILogger
    {
		/// <summary>
		/// [CallerMemberName] fills callerName with the calling member's name when the caller
		/// leaves it out.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Instanceが必要なため")]
		public void OutputLog(string log, [CallerMemberName]string callerName = "")
        {
            // The lock serializes writes from threads that share this instance.
            lock (this)
            {
                try
                {
                    // AppControlServiceが起動しているPCの「デスクトップ」にデバッグ用のフォルダを生成する
                    DirectoryInfo desktopBase = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "DebugAppControl"));
                    if (desktopBase.Exists)
                    {
                        // 「デスクトップ」-> 「DebugAppControl」(desktopBase) に「net_service_log.log」(logFile) というファイルを作成。
                        FileInfo logFile = new FileInfo(Path.Combine(desktopBase.FullName, "net_service_log.log"));

                        // Append mode creates the file when it is missing and otherwise adds to
                        // its end.
                        using (FileStream stream = logFile.Open(FileMode.Append, FileAccess.Write))
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
							DateTime now = DateTime.Now;

							StringBuilder builder = new StringBuilder();
							// Lines look like "[time] : message (CallerName)", with the local time
							// in the current culture's default format.
							builder.Append("[");
							builder.Append(now.ToString());
							builder.Append("] : ");
							builder.Append(log);
							builder.Append(" (");
							builder.Append( callerName );
							builder.Append(")");
							writer.WriteLine(builder.ToString());
                            writer.Flush();
                        }
                    }
                }
                catch (Exception)
                {
                    // ログの出力は必ず失敗しうるので、例外を無視
                }
            }
        }
    }//class
}
