/*
 * Writes log text, tagged with the calling member's name unless one is passed.
 */
using System.Runtime.CompilerServices;

namespace AppControl.Interface
{
    /// <summary>
    /// Log output
    /// </summary>
    public interface ILogger
    {
        void OutputLog(string log, [CallerMemberName] string callerName = "");
    }
}
