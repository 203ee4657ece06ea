using System;
using System.Reflection;

namespace Evritra.Messaging.Desktop.Agent.Utilities.ReflectionLoading
{
    /// <summary>
    /// WpfModuleLoader helps in loading necessary WPF .dlls in Evritra.Messaging.Desktop.Agent.dll.
    /// </summary>
    public class WpfModuleLoader
    {
        /// <summary>
        /// The four WPF assemblies are loaded once, on the first GetInstance call. Lazy caches a
        /// factory exception, so a load failure is rethrown on every later call.
        /// </summary>
        private static readonly Lazy<WpfModuleLoader> Instance = new Lazy<WpfModuleLoader>(() => new WpfModuleLoader());

        /// <summary>
        /// Get singleton of WpfModuleLoader
        /// </summary>
        /// <returns></returns>
        public static WpfModuleLoader GetInstance()
        {
            return Instance.Value;
        }

        private WpfModuleLoader()
        {
            LoadWpfModules();
        }

        private static class Constants
        {
            public static class ModuleNames
            {
                /// <summary>
                /// Fully qualified names bind to the .NET Framework 4 WPF assemblies. Version,
                /// culture and public key token must match exactly, or Assembly.Load throws.
                /// </summary>
                public static readonly string WindowsBase = "WindowsBase, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
                public static readonly string PresentationCore = "PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
                public static readonly string SystemXaml = "System.Xaml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
                public static readonly string PresentationFramework = "PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
            }
        }

        /// <summary>
        /// Gets loaded WindowsBase assembly in load context.
        /// </summary>
        public Assembly WindowsBase { get; private set; }

        /// <summary>
        /// Gets loaded PresentationCore assembly in load context.
        /// </summary>
        public Assembly PresentationCore { get; private set; }

        /// <summary>
        /// Gets loaded System.Xaml assembly in load context.
        /// </summary>
        public Assembly SystemXaml { get; private set; }

        /// <summary>
        /// Gets loaded PresentationFramework assembly in load context.
        /// </summary>
        public Assembly PresentationFramework { get; private set; }

        /// <summary>
        /// Loads necessary WPF modules for GUI display
        /// </summary>
        private bool LoadWpfModules()
        {
            // Any load failure throws out of the constructor, so no instance with partly loaded
            // assemblies is ever published.
            WindowsBase = Assembly.Load(Constants.ModuleNames.WindowsBase);
            PresentationCore = Assembly.Load(Constants.ModuleNames.PresentationCore);
            SystemXaml = Assembly.Load(Constants.ModuleNames.SystemXaml);
            PresentationFramework = Assembly.Load(Constants.ModuleNames.PresentationFramework);

            // Always true, because failures surface as exceptions from Assembly.Load.
            return true;
        }
    }
}
