using AppControl.Extension.Service;

namespace AppControl.Service
{
    /// <summary>
    /// A connection that carries one request and its reply.
    /// </summary>
    public interface ICommandSocket
    {
        void SetTimeout(int milisec, ConnectionDirection connectionDirection);
        int Receive(byte[] buffer, int offset, int count);
        int Send(byte[] buffer, int offset, int count);
    }
}
