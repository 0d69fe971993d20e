/*
 * Encodes command requests and replies as length-prefixed byte frames on an ICommandSocket and
 * decodes them again. A request header is 8 bytes: category, kind, a two-byte character set and a
 * four-byte length. A reply header is 7 bytes, with a status byte in place of the character set.
 * The content follows the header. Send and Receive loop until every byte has moved, because one
 * socket call may move fewer bytes than asked.
 */
using System.IO;
using AppControl.Service;

namespace AppControl
{
    /// <summary>
    /// Reads and writes the request and reply frames; integers are big-endian. Each frame is sent
    /// with one Send call.
    /// </summary>
    internal static class CommandFrame
    {
        internal static void WriteRequest(ICommandSocket socket, CommandRequest request)
        {
            // A null Content is sent as length 0 with no content bytes.
            var content = request.Content ?? new byte[0];
            var frame = new byte[8 + content.Length];
            frame[0] = request.Category;
            frame[1] = request.CommandKind;
            // Example: CharSet 65001 (0xFDE9) puts 0xFD in byte 2 and 0xE9 in byte 3.
            frame[2] = (byte)(request.CharSet >> 8);
            frame[3] = (byte)request.CharSet;
            PutLength(frame, 4, content.Length);
            content.CopyTo(frame, 8);
            Send(socket, frame);
        }

        internal static CommandRequest ReadRequest(ICommandSocket socket)
        {
            var header = Receive(socket, 8);
            // The length comes from the header, so the whole content is read before the request is
            // built; length 0 gives an empty array.
            var content = Receive(socket, GetLength(header, 4));
            return new CommandRequest()
            {
                Category = header[0],
                CommandKind = header[1],
                CharSet = (ushort)((header[2] << 8) | header[3]),
                Length = (uint)content.Length,
                Content = content
            };
        }

        internal static void WriteResponse(ICommandSocket socket, CommandResponse response)
        {
            var content = response.Content ?? new byte[0];
            var frame = new byte[7 + content.Length];
            frame[0] = response.Category;
            frame[1] = response.CommandKind;
            frame[2] = response.Status;
            PutLength(frame, 3, content.Length);
            content.CopyTo(frame, 7);
            Send(socket, frame);
        }

        internal static CommandResponse ReadResponse(ICommandSocket socket)
        {
            var header = Receive(socket, 7);
            return new CommandResponse()
            {
                Category = header[0],
                CommandKind = header[1],
                Status = header[2],
                Content = Receive(socket, GetLength(header, 3))
            };
        }

        private static void PutLength(byte[] frame, int offset, int length)
        {
            for (int i = 0; i < 4; i++)
            {
                // Byte i takes the bits from 24 − 8i upward; for 300 (0x0000012C) the bytes are 00
                // 00 01 2C.
                frame[offset + i] = (byte)(length >> (24 - 8 * i));
            }
        }

        private static int GetLength(byte[] header, int offset)
        {
            // Lengths of 2^31 or more come out negative here, and the array allocation in Receive
            // then throws.
            return (header[offset] << 24) | (header[offset + 1] << 16) | (header[offset + 2] << 8) | header[offset + 3];
        }

        private static void Send(ICommandSocket socket, byte[] frame)
        {
            int sent = 0;
            while (sent < frame.Length)
            {
                int count = socket.Send(frame, sent, frame.Length - sent);
                // A zero or negative count is treated as a dead connection; looping on it would
                // never finish.
                if (count <= 0)
                {
                    throw new IOException("The connection could not send.");
                }
                sent += count;
            }
        }

        private static byte[] Receive(ICommandSocket socket, int length)
        {
            var buffer = new byte[length];
            int received = 0;
            while (received < length)
            {
                int count = socket.Receive(buffer, received, length - received);
                if (count <= 0)
                {
                    // The loop ends early only by throwing, so a returned buffer always holds
                    // exactly length received bytes.
                    throw new IOException("The connection was closed before the frame was complete.");
                }
                received += count;
            }
            return buffer;
        }
    }
}
