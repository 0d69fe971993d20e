/*
 * Makes a pipe adaptor usable as an ICommandSocket, so the same request framing and dispatch work
 * over pipes as over TCP. Each socket call maps directly onto the adaptor, and the socket owns the
 * adaptor and disposes of it.
 */
using System;
using AppControl.Extension.Service;
using AppControl.InterService.Interface;
using AppControl.Service;

namespace AppControl.InterService
{
    /// <summary>
    /// Carries a request and its reply over one pipe connection.
    /// </summary>
    public class PipeStreamSocket : ICommandSocket, IDisposable
    {
        protected IPipeStreamAdaptor adaptor;

        public PipeStreamSocket(IPipeStreamAdaptor adaptor)
        {
            this.adaptor = adaptor;
        }

        /// <summary>
        /// Send sets only WriteTimeout and Receive sets only ReadTimeout; any other direction value
        /// sets both.
        /// </summary>
        public void SetTimeout(int milisec, ConnectionDirection connectionDirection)
        {
            if (connectionDirection != ConnectionDirection.Send)
            {
                adaptor.ReadTimeout = milisec;
            }
            if (connectionDirection != ConnectionDirection.Receive)
            {
                adaptor.WriteTimeout = milisec;
            }
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            return adaptor.Read(buffer, offset, count);
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            adaptor.Write(buffer, offset, count);
            // Write returns nothing, so the whole count is reported as sent; a failed write shows
            // up only as an exception from the adaptor.
            return count;
        }

        public void Dispose()
        {
            adaptor?.Dispose();
            // Clearing the field makes a repeated Dispose do nothing.
            adaptor = null;
        }
    }
}
