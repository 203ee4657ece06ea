using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    /// <summary>
    /// One lock object per name, the same object for the same name for the life of the process.
    /// </summary>
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string name)
        {
            return Locks.GetOrAdd(name, _ => new object());
        }
    }
}
