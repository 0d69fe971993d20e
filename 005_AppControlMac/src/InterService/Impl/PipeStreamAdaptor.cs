/*
 * Wraps a notification-based pipe so that it satisfies the adaptor interface. Connection state,
 * read timeout, Read and Write all delegate to the wrapped pipe, and Dispose disposes it once.
 * Subclasses supply the concrete client or server pipe and add their own connect step.
 */
using AppControl.InterService.Interface;
using AppControl.Mac.Pipe;
using System;
using System.IO.Pipes;

namespace AppControl.Mac.InterService.Impl
{
    public class PipeStreamAdaptor<TPype> : IPipeStreamAdaptor where TPype : PipeByNotification
    {
        protected readonly TPype pipe;

        public bool IsConnected => pipe.IsConnected;
        public int ReadTimeout
        {
            get => pipe.ReadTimeout;
            set => pipe.ReadTimeout = value;
        }
        public int WriteTimeout { get; set; }

        /// <summary>
        /// The adaptor owns the pipe: disposing the adaptor disposes the pipe, and that removes the
        /// pipe's notification observer.
        /// </summary>
        public PipeStreamAdaptor(TPype pipe)
        {
            this.pipe = pipe;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return pipe.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            pipe.Write(buffer, offset, count);
        }


        #region IDisposable Support
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                pipe.Dispose();
            }

            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
