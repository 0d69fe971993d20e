/*
 * Wraps one named-pipe connection behind interfaces, so pipe code reads and writes bytes with
 * per-direction timeouts without touching the pipe stream types directly. Factories create client
 * or server adaptors. A client connects with a timeout, and a server awaits a connection that can
 * be cancelled through the token.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace AppControl.InterService.Interface
{
    /// <summary>
    /// One connection of a pipe.
    /// </summary>
    public interface IPipeStreamAdaptor : IDisposable
    {
        bool IsConnected { get; }
        /// <summary>
        /// PipeStreamSocket.SetTimeout writes these timeouts according to the requested connection
        /// direction.
        /// </summary>
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    public interface INamedPipeClientStreamAdaptor : IPipeStreamAdaptor
    {
        void Connect(int timeout);
    }

    public interface INamedPipeServerStreamAdaptor : IPipeStreamAdaptor
    {
        Task WaitForConnection(CancellationToken cancellationToken);
    }

    public interface INamedPipeClientStreamFactory
    {
        INamedPipeClientStreamAdaptor CreateClient(string serverName, string pipeName, PipeDirection direction, PipeOptions options);
    }

    public interface INamedPipeServerStreamFactory
    {
        INamedPipeServerStreamAdaptor CreateServer(string pipeName, PipeDirection direction, int maxNumber, PipeTransmissionMode mode, PipeOptions option);
    }
}
