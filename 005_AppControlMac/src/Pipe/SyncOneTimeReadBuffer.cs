/*
 * Adds a blocking read on top of the one-time read buffer. Write appends data and sets an event.
 * The timed Read resets and waits on that event only when nothing is stored, and then consumes
 * whatever has arrived.
 */
using System.Threading;

namespace AppControl.Mac.Pipe
{
    // 指定回数を一度だけ読み取るバッファ
    internal class SyncOneTimeReadBuffer : ISyncOneTimeReadBuffer
    {
        private readonly IOneTimeReadBuffer oneTimeReadBuffer = new OneTimeReadBuffer();
        private readonly ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        public int ReadableCount => oneTimeReadBuffer.ReadableCount;

        /// <summary>
        /// 受け取った分だけ読み取る。存在しない場合は0を返す
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return oneTimeReadBuffer.Read(buffer, offset, count);
        }

        /// <summary>
        /// 受け取った分だけ読み取る。存在しない場合は受け取りが行われるまで待機する。
        /// </summary>
        /// <returns>
        /// >-1: ReadCount, -1: 受信処理がタイムアウトしたが読み取り可能なデータが存在しない
        /// </returns>
        public int Read(byte[] buffer, int offset, int count, int timeoutMS)
        {
            bool isWaitNotification = false;
            // The count check and the Reset share the lock that Write takes. A Write therefore
            // cannot land between them, so its Set is never lost. Waiting outside the lock is what
            // lets Write get in and set the event.
            lock (this)
            {
                // [重要] Reset は ReadableCount を判定してから行うこと
                if (ReadableCount == 0)
                {
                    manualResetEvent.Reset();
                    isWaitNotification = true;
                }
            }

            // [重要] WaitOne はロックせず実行すること
            if (isWaitNotification && !manualResetEvent.WaitOne(timeoutMS))
            {
                // -1 is returned only when the wait timed out. A read that was signalled can still
                // return fewer bytes than requested.
                return -1;
            }

            // Returns up to count of the stored bytes. The event stays set until a later read
            // finds the buffer empty and resets it.
            return oneTimeReadBuffer.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                oneTimeReadBuffer.Write(buffer, offset, count);
                manualResetEvent.Set();
            }
        }
    }
}
