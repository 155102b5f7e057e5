namespace Sage.Threading
{
    using System;
    using System.Threading;

    /// <summary>
    /// A named mutex, held from construction until disposed
    /// </summary>
    public sealed class GlobalMutex : IDisposable
    {
        /// <summary>
        /// The named mutex held
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        /// Takes the named mutex, waiting at most timeout milliseconds for it
        /// </summary>
        /// <param name="timeout">milliseconds to wait for the mutex</param>
        /// <param name="id">name of the mutex</param>
        public GlobalMutex(int timeout, string id)
        {
            this._mutex = new Mutex(false, id);
            if (!this._mutex.WaitOne(timeout))
            {
                this._mutex.Close();
                throw new TimeoutException(string.Format("Could not take mutex {0} within {1} ms", id, timeout));
            }
        }

        /// <summary>
        /// Releases the named mutex
        /// </summary>
        public void Dispose()
        {
            this._mutex.ReleaseMutex();
            this._mutex.Close();
        }
    }
}
