/*
 * Keeps the add-in environment alive while any caller holds a lock flag. TryLockAddin records a
 * flag per key and starts a background thread when none is running. That thread requests
 * keep-alive every second while any flag is true, then cancels keep-alive and ends. A later
 * TryLockAddin call starts a new thread, and a null or empty key returns false without changing
 * anything.
 */
using System.Collections.Concurrent;
using System;
using System.Threading;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;

namespace ValdeRel.Utils
{
    public class AddinHelper
    {
        public static ConcurrentDictionary<string, bool> LockDic = new ConcurrentDictionary<string, bool>();

        public static Thread LockThread = null;

        public static bool TryLockAddin(string key, bool isLock)
        {
            if (String.IsNullOrEmpty(key))
            {
                return false;
            }

            LockDic[key] = isLock;
            if (LockThread == null || !LockThread.IsAlive)
            {
                LockThread = new Thread(LockThreadTick);
                // Made a background thread so it does not keep the process running at exit.
                LockThread.IsBackground = true;
                LockThread.Start();
            }

            return true;
        }

        private static void LockThreadTick()
        {
            bool shouldRunning = LockDic.Values.Any(c => c);
            while (shouldRunning)
            {
                AddinEnvironment.RequestKeepAlive();
                Thread.Sleep(1000);
                shouldRunning = LockDic.Values.Any(c => c);
            }
            AddinEnvironment.CancelKeepAlive();
        }
    }
}
