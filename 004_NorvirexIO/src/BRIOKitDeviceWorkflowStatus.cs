using System;

namespace Norvirex.IO
{
    /// <summary>
    /// BRIO kit workflow status.
    /// </summary>
    public enum BRIOKitDeviceWorkflowStatus:UInt32
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// User operating.
        /// </summary>
        UserOperating
    }
}
