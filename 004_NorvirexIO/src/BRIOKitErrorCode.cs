using System;

namespace Norvirex.IO
{
    /// <summary>
    /// BRIO kit error code.
    /// </summary>
    public enum BRIOKitErrorCode:UInt32
    {
        /// <summary>
        /// Success.
        /// </summary>
        Success,
        /// <summary>
        /// General error.
        /// </summary>
        GeneralError,
        /// <summary>
        /// Not open.
        /// </summary>
        NotOpen,
        /// <summary>
        /// Exclusive access.
        /// </summary>
        ExclusiveAccess,
        /// <summary>
        /// Timeout.
        /// </summary>
        Timeout
    }
}
