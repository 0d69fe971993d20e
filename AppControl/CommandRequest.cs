namespace AppControl
{
    /// <summary>
    /// Request frame: Category u8, CommandKind u8, CharSet u16, Length u32 (big-endian), Content.
    /// </summary>
    public class CommandRequest
    {
        public byte Category { get; set; }
        public byte CommandKind { get; set; }
        /// <summary>
        /// Code page of Content (a CodePage value).
        /// </summary>
        public ushort CharSet { get; set; }
        public uint Length { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// Reply frame: Category u8, CommandKind u8, Status u8, Length u32 (big-endian), Content.
    /// </summary>
    public class CommandResponse
    {
        public byte Category { get; set; }
        public byte CommandKind { get; set; }
        public byte Status { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// Status byte of a reply; Success and Succeeded are one value.
    /// </summary>
    public enum CommandStatus : byte
    {
        Success = 0,
        Succeeded = Success,
        ArgumentError = 0x80,
        ServiceNotFound = 0xc1,
        CommandFailure = 0xc2,
    }

    /// <summary>
    /// Code page numbers of the encodings that Content may use.
    /// </summary>
    public enum CodePage : ushort
    {
        UTF8 = 65001,
    }
}
