namespace WorkflowAppControlService
{
    /// <summary>
    /// AppControl status
    /// </summary>
    public enum WorkflowAppControlStatus : byte
    {
        /// <summary>
        /// Success
        /// </summary>
        Success = 0,

        /// <summary>
        /// General Error
        /// </summary>
        ErrorGeneral = 128,

        /// <summary>
        /// Item not found
        /// </summary>
        ErrorNotFoundItem = 129,

        /// <summary>
        /// Pre-execution error
        /// </summary>
        ErrorPreexecution = 130,

        /// <summary>
        /// Invalid Protocol
        /// </summary>
        ErrorInvalidProtocol = 192,

        /// <summary>
        /// Service not found
        /// </summary>
        ErrorServiceNotFound = 193,

        /// <summary>
        /// Connection Failure
        /// </summary>
        ErrorConnectionFailure = 194,
    }
}
