/*
 * A FIFO byte queue held in a single array, with all access under a lock on the instance. Write
 * appends by copying everything into a larger array, and Read removes bytes from the front by
 * copying the remainder into a smaller one.
 */
using System;

namespace AppControl.Mac.Pipe
{
    internal class OneTimeReadBuffer : IOneTimeReadBuffer
    {
        private byte[] receiveBuffer = new byte[0];

        public int ReadableCount
        {
            get
            {
                lock (this)
                {
                    return receiveBuffer.Length;
                }
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                var newBuffer = new byte[receiveBuffer.Length + count];
                Array.Copy(receiveBuffer, newBuffer, receiveBuffer.Length);
                Array.Copy(buffer, offset, newBuffer, receiveBuffer.Length, count);
                receiveBuffer = newBuffer;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                // Example: with 5 bytes stored and count 8, all 5 are copied and the buffer
                // becomes empty. With nothing stored, Read returns 0.
                int readCount = receiveBuffer.Length < count ? receiveBuffer.Length : count;
                Array.Copy(receiveBuffer, 0, buffer, offset, readCount);

                var newBuffer = new byte[receiveBuffer.Length - readCount];
                Array.Copy(receiveBuffer, readCount, newBuffer, 0, newBuffer.Length);
                receiveBuffer = newBuffer;

                return readCount;
            }
        }
    }
}
