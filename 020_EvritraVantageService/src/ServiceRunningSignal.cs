/*
 * Creates a machine-wide named mutex, owned from creation. Its name is a random GUID generated
 * once per process and exposed as SignalId. Authenticated users get only Synchronize rights, so
 * other processes can open the mutex by that name and wait on it, but cannot take it over.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;

    public static class ServiceRunningSignal
    {
        public static string SignalId = Guid.NewGuid().ToString();

        private static Mutex _runningMutex;

        public static void CreateSignal()
        {
            var sid = new SecurityIdentifier(
                WellKnownSidType.AuthenticatedUserSid,
                null);
            var mutexSecurity = new MutexSecurity();
            var allowEveryoneRule = new MutexAccessRule(
                sid,
                MutexRights.Synchronize,
                AccessControlType.Allow);
            mutexSecurity.AddAccessRule(allowEveryoneRule);
            // The mutex is held in a static field so it stays referenced for the life of the
            // process; the out value saying whether it already existed is discarded.
            _runningMutex = new Mutex(true, @"Global\" + SignalId, out _, mutexSecurity);
        }
    }
}
