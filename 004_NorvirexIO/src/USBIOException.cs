using System;
using System.IO;

namespace Norvirex.IO
{
    /// <summary>
    /// Norvirex USB Exception.
    /// </summary>
    public class BRUSBIOException : IOException
    {
        /// <summary>
        /// Inits a BRUSBIOException instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public BRUSBIOException(string message) : base(message)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOException instance.
        /// </summary>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="message">The message.</param>
        public BRUSBIOException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOException instance.
        /// </summary>
        public BRUSBIOException()
        {
        }
    }

    /// <summary>
    /// Norvirex USB timeout exception.
    /// </summary>
    public class BRUSBIOTimeoutException : BRUSBIOException
    {
        /// <summary>
        /// Inits a BRUSBIOTimeoutException instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public BRUSBIOTimeoutException(string message) : base(message)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOTimeoutException instance.
        /// </summary>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="message">The message.</param>
        public BRUSBIOTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOTimeoutException instance.
        /// </summary>
        public BRUSBIOTimeoutException()
        {
        }
    }

    /// <summary>
    /// Norvirex USB not open exception.
    /// </summary>
    public class BRUSBIONotOpenException : BRUSBIOException
    {
        /// <summary>
        /// Inits a BRUSBIONotOpenException instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public BRUSBIONotOpenException(string message) : base(message)
        {
        }

        /// <summary>
        /// Inits a BRUSBIONotOpenException instance.
        /// </summary>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="message">The message.</param>
        public BRUSBIONotOpenException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Inits a BRUSBIONotOpenException instance.
        /// </summary>
        public BRUSBIONotOpenException()
        {
        }
    }

    /// <summary>
    /// Norvirex USB exclusive access exception. This occurs when you try to access the USB device from
    /// two different sessions at the same time.
    /// </summary>
    public class BRUSBIOExclusiveAccessException : BRUSBIOException
    {
        /// <summary>
        /// Inits a BRUSBIOExclusiveAccessException instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public BRUSBIOExclusiveAccessException(string message) : base(message)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOExclusiveAccessException instance.
        /// </summary>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="message">The message.</param>
        public BRUSBIOExclusiveAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Inits a BRUSBIOExclusiveAccessException instance.
        /// </summary>
        public BRUSBIOExclusiveAccessException()
        {
        }
    }
}
