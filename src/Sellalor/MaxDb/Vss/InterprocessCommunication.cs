/*
 * Runs an action under a named system mutex, so processes that use the same name do not run it at
 * the same time.
 */
using System;
using System.Threading;

namespace Sellalor.MaxDb.Vss
{
    public static class InterprocessCommunication
    {
        public const string ConfigMutexPrefix = "MaxBackVSSWriterConfigLock_";

        public static bool MutexSynchronize(string mutexName, Action action)
        {
            var createdNew = false;
            using (var configCacheMutex = new System.Threading.Mutex(false, mutexName, out createdNew))
            {
                var gotLock = false;
                try
                {
                    try
                    {
                        // Waits up to 20 seconds. An abandoned mutex is still owned by this thread
                        // afterwards, so it counts as acquired.
                        gotLock = configCacheMutex.WaitOne(TimeSpan.FromSeconds(20), false);
                    }
                    catch (AbandonedMutexException)
                    {
                        gotLock = true;
                    }

                    // The action also runs after a timeout, without the lock; the return value
                    // tells the caller whether the lock was held.
                    action();
                }
                finally
                {
                    // Releases only when owned, because ReleaseMutex throws for a thread that does
                    // not hold the mutex.
                    if (gotLock)
                        configCacheMutex.ReleaseMutex();
                }

                return gotLock;
            }
        }
    }
}
