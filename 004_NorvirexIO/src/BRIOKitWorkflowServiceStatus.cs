using System;

namespace Norvirex.IO
{
    /// <summary>
    /// BRIO kit workflow status.
    /// </summary>
    public enum BRIOKitWorkflowServiceStatus:UInt32
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// Working.
        /// </summary>
        Working
    }
}
