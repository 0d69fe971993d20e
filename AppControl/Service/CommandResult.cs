namespace AppControl.Service
{
    /// <summary>
    /// Status of a request; ErrorMessage is set when it did not succeed.
    /// </summary>
    public class CommandResult
    {
        public CommandStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Status of a request and, on success, its typed reply.
    /// </summary>
    public class CommandResult<T> : CommandResult
    {
        public T Result { get; set; }
    }
}
