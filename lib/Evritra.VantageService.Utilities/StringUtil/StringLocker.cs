using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    /// <summary>
    /// One lock object per string, so code can lock on a name (a file path, an addin, a key) across instances.
    /// </summary>
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string name)
        {
            return Locks.GetOrAdd(name ?? string.Empty, _ => new object());
        }
    }
}
