using System;

namespace Tvsu.Utility
{
    /// <summary>The engine's dialog texts by name; they come from the one NLS repository (NotificationManager).</summary>
    public sealed class ResourceUtil
    {
        private static readonly Lazy<ResourceUtil> _instance = new Lazy<ResourceUtil>(() => new ResourceUtil());

        public static ResourceUtil Instance => _instance.Value;

        public string GetString(string name) => Tvsu.Util.NotificationManager.GetStringFromNLSRepository(name);
    }
}
