/*
 * A lock shared by every process that uses the database: an exclusive handle on a lock file beside
 * it. It belongs to no thread, so the holder may await inside it. Opening is retried until the
 * timeout in milliseconds (-1 waits forever); past it the IOException is thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CutwiseAgentCommon
{
    public class SingleGlobalInstance : IDisposable
    {
        private readonly FileStream _lock;

        public SingleGlobalInstance(int timeoutMs)
        {
            var path = DbPath.GetPath() + ".lock";
            var watch = Stopwatch.StartNew();
            while (_lock == null)
            {
                try
                {
                    _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                }
                catch (IOException) when (timeoutMs < 0 || watch.ElapsedMilliseconds < timeoutMs)
                {
                    Thread.Sleep(10);
                }
            }
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
