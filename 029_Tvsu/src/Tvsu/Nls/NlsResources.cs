using System;

namespace Tvsu.Nls
{
    /// <summary>
    /// The language the engine's texts are shown in: the one the addin sets from the user's settings.
    /// </summary>
    public sealed class NlsResources
    {
        private static readonly Lazy<NlsResources> _instance = new Lazy<NlsResources>(() => new NlsResources());

        public static NlsResources Instance => _instance.Value;

        public string PluginLanguage { get; set; } = "en";

        public string ActiveLanguage => string.IsNullOrEmpty(PluginLanguage) ? "en" : PluginLanguage;
    }
}
