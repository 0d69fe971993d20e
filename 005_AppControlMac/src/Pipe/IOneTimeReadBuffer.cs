/*
 * Byte buffers in which a read consumes the data it returns. The sync variant adds a read that
 * waits up to a timeout for data to arrive.
 */
namespace AppControl.Mac.Pipe
{
    public interface IOneTimeReadBuffer
    {
        void Write(byte[] buffer, int offset, int count);
        int Read(byte[] buffer, int offset, int count);
        int ReadableCount { get; }
    }

    public interface ISyncOneTimeReadBuffer : IOneTimeReadBuffer
    {
        int Read(byte[] buffer, int offset, int count, int timeoutMS);
    }
}
