/*
 * Loads a plugin assembly from an installed addin folder, or adopts one already supplied through
 * Program.BaiyingView, and exposes the plugin's services through one shared Instance.
 * InitializePlugin picks the plugin source, registers host services, sends the environment setting
 * to the plugin and then lets the plugin finish its own setup. LoadPlugin checks the file's
 * certificate, loads it into a collectible AssemblyLoadContext, and creates the exported plugin
 * type and the message data context. The AssemblyResolve handler looks for missing assemblies
 * beside the main DLL. The lazily resolved service properties need InitializePlugin to have set
 * the plugin first, and Unload tears down the context and the cached references.
 */
using ElbeVo.Interfaces;
using ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;
using GarneVel.Services;
using GarneVel.Utilities;
using GarneVel.Config;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using ElbeVo.Interfaces.AopUtils;
using GarneVel.Plugins;
using Evritra.VantageService.Utilities;
using System.Xml.Linq;

namespace GarneVel
{
    public class BaiyingPlugin
    {
        /// <summary>
        /// Set either from the loaded file or from the type of a preset plugin; Unload clears it.
        /// </summary>
        public Assembly _pluginAssembly;
        /// <summary>
        /// Created by LoadPlugin; it stays null when the plugin came from Program.BaiyingView, and
        /// in that case Unload does nothing.
        /// </summary>
        private AssemblyLoadContext _assemblyLoadContext;
        private string _PluginPath;

        #region Interface
        private IBaiyingPlugin _baiyingPlugin;
        public IAppPlugin _appPlugin;
        private IMainWindowPlugin _MainwindowPlugin;
        private IWebViewPlugin _WebviewPlugin;
        private IShellMessagePlugin _ShellMessagePlugin;
        public IRpcPlugin _RpcPlugin;
        #endregion

        /// <summary>
        /// Found once from the addin manifest, whose root version attribute picks the subfolder:
        /// version "1.2.3" gives &lt;addin dir&gt;\1.2.3\shell\ElbeVo.View.dll. While no path is
        /// found the getter returns null and repeats the lookup on every read; a non-null value
        /// from the setter skips the lookup.
        /// </summary>
        public string PluginPath
        {
            get
            {
                if (_PluginPath == null)
                {
                    var Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\Vantage\Addins\ValdeRel");
                    string version = string.Empty;
                    try
                    {
                        var config = Dir + @"\AddinManifest.xml";
                        if (Directory.Exists(Dir) && File.Exists(config))
                        {
                            XDocument load = XDocument.Load(config);
                            // A missing attribute leaves version null, and Path.Combine then
                            // throws; the catch logs it and the path stays null.
                            version = load.Root.Attribute("version")?.Value;
                            _PluginPath = Path.Combine(Dir, version, "shell", "ElbeVo.View.dll");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"load ValdeRel addin version error,{ex}");
                    }
                }

                return _PluginPath;
            }
            set { _PluginPath = value; }
        }


        /// <summary>
        /// Shared instance created when the type is first used; Program reaches the plugin through
        /// it.
        /// </summary>
        public static BaiyingPlugin Instance { get; private set; } = new BaiyingPlugin();



        #region  initialize plugin and share variables
        public IBaiyingPlugin Plugin
        {
            get { return _baiyingPlugin;}
            private set { _baiyingPlugin = value; }
        }

        /// <summary>
        /// Each service getter asks the plugin through Resolve on first read and caches a non-null
        /// result. Before InitializePlugin sets the plugin, Resolve yields null, nothing is cached,
        /// and a later read tries again.
        /// </summary>
        public IAppPlugin AppPlugin
        {
            get
            {
                if (_appPlugin == null)
                {
                    _appPlugin = Resolve<IAppPlugin>();
                }
                return _appPlugin;
            }

        }
        public IMainWindowPlugin MainwindowPlugin
        {
            get {
                if (_MainwindowPlugin == null)
                {
                    _MainwindowPlugin = Resolve<IMainWindowPlugin>();
                }
                return _MainwindowPlugin;
            }
        }
        public IWebViewPlugin WebviewPlugin
        {
            get
            {
                if (_WebviewPlugin == null)
                {
                    _WebviewPlugin = Resolve<IWebViewPlugin>();
                }
                return _WebviewPlugin;
            }
        }
        public IShellMessagePlugin ShellMessagePlugin
        {
            get
            {
                if (_ShellMessagePlugin == null)
                {
                    _ShellMessagePlugin = Resolve<IShellMessagePlugin>();
                }
                return _ShellMessagePlugin;
            }
        }


        public IRpcPlugin RpcPlugin
        {
            get
            {
                if (_RpcPlugin == null)
                {
                    _RpcPlugin = Resolve<IRpcPlugin>();
                }
                return _RpcPlugin;
            }
        }

        #endregion

        /// <summary>
        /// Prefers a plugin object already placed in Program.BaiyingView and takes its assembly
        /// from its type; otherwise it loads from PluginPath. Services are registered before the
        /// environment message and AfterInitializePlugin, so the plugin can use them at that point.
        /// Any exception in that block is logged and the method returns null, although Plugin stays
        /// assigned. The environment message is skipped when no IPluginDataContext was found.
        /// </summary>
        public async Task<IBaiyingPlugin> InitializePlugin()
        {
            LogUtil.Logger.Info("BaiyingPlugin InitializePlugin start");
            _baiyingPlugin = Program.BaiyingView;
            if (_baiyingPlugin == null)
            {
                _baiyingPlugin = LoadPlugin();
            }
            else
            {
                _pluginAssembly = _baiyingPlugin.GetType().Assembly;
            }
            if (_baiyingPlugin == null)
            {
                LogUtil.Logger.Error($"BaiyingPlugin InitializePlugin failed, plugin is null");
                return null;
            }
            Plugin = _baiyingPlugin;

            try
            {
                ServicesRegister.InitServices();

                var baiyingEnv = ConfigAgent.BaiyingEnv;
                await SendMessageToPlugin("BaiyingEnv", baiyingEnv.ToString());
                Plugin?.AfterInitializePlugin();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"BaiyingPlugin InitializePlugin failed, init services error,{ex}");
                return null;
            }

            LogUtil.Logger.Info("BaiyingPlugin InitializePlugin end");
            return _baiyingPlugin;
        }
        /// <summary>
        /// Wraps whatever the plugin returns for T in an AopProxy, so callers receive proxied
        /// services; returns null when no plugin is set.
        /// </summary>
        private T Resolve<T>() where T : class
        {
            if (_baiyingPlugin != null) {
                return AopProxy<T>.Create(_baiyingPlugin.Resolve<T>());
            }
            return default(T);
        }
        /// <summary>
        /// Returns null when the file is missing, when it fails certificate validation, or when
        /// anything throws while loading. The certificate check is skipped when Program.BaiyingView
        /// is set.
        /// </summary>
        public IBaiyingPlugin LoadPlugin()
        {
            try
            {
                if (!File.Exists(PluginPath))
                {
                    LogUtil.Logger.Error("BaiyingPlugin LoadPlugin file not exist,path=" + PluginPath);
                    return null;
                }
                if (Program.BaiyingView == null && !CertValidatorHelper.Instance.ValidateCertificate(PluginPath))
                {
                    LogUtil.Logger.Error(PluginPath + " is not trusted");
                    return null;
                }
                // The context is collectible and named after the path, which is what allows Unload
                // to release the assembly.
                _assemblyLoadContext = new AssemblyLoadContext(PluginPath, isCollectible: true);
                // Removing the handler before adding it keeps a repeated load from subscribing it
                // twice.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                _pluginAssembly = _assemblyLoadContext.LoadFromAssemblyPath(PluginPath);
                Type[] types = _pluginAssembly.GetExportedTypes();
                IBaiyingPlugin plugin = null;
                // Every exported type implementing IBaiyingPlugin is instantiated, and the last
                // one wins. A type implementing IPluginDataContext instead becomes the shared data
                // context, with the host's message handler attached. A type implementing both is
                // used only as the plugin. The scan stops once a plugin exists and a data context
                // is set, and that data context may be one left over from an earlier load.
                foreach (Type t in types)
                {
                    Type pluginType = typeof(IBaiyingPlugin);
                    Type viewType = typeof(IPluginDataContext);
                    if (pluginType.IsAssignableFrom(t))
                    {
                        plugin = Activator.CreateInstance(t) as IBaiyingPlugin;
                    }
                    else if (viewType.IsAssignableFrom(t))
                    {
                        var proxy = Activator.CreateInstance(t) as IPluginDataContext;   
                        if (proxy != null)
                        {
                            IPluginDataContext.Instance = proxy;
                            IPluginDataContext.Instance.SendMessageToHostAsync -= OnSendMesssageFromPlugin;
                            IPluginDataContext.Instance.SendMessageToHostAsync += OnSendMesssageFromPlugin;
                        }
                    }
                    if (plugin != null && IPluginDataContext.Instance != null)
                    {
                        break;
                    }
                }
                return plugin;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("LoadPlugin failed, error: " + ex.Message);
            }

            return null;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            String folderPath = Path.GetDirectoryName(PluginPath);
            var assemblyName = new AssemblyName(args.Name).Name;
            String assemblyPath = Path.Combine(folderPath, $"{assemblyName}.dll");
            if (File.Exists(assemblyPath))
            {
                return _assemblyLoadContext.LoadFromAssemblyPath(assemblyPath);
            }
            return null;
        }

        /// <summary>
        /// Messages the plugin sends to the host go to PluginCustomMessageHandler, and its reply
        /// task is returned to the plugin.
        /// </summary>
        private Task<string> OnSendMesssageFromPlugin(string messageType, string payload)
        {
            return PluginCustomMessageHandler.HandlePluginMessage(messageType, payload);
        }
        /// <summary>
        /// Returns a completed task without sending anything when no data context is set.
        /// </summary>
        public Task SendMessageToPlugin(string messageType, string payload)
        {
            if (IPluginDataContext.Instance != null)
            {
                return IPluginDataContext.Instance.ReceiveMessageFromHostAsync(messageType, payload);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does anything only for plugins loaded by LoadPlugin. Handlers are detached and
        /// references cleared so the host holds nothing from the collectible context, and
        /// GC.Collect then lets the runtime reclaim it. Errors are logged, not thrown.
        /// </summary>
        public void Unload()
        {
            try
            {
                if (_assemblyLoadContext != null)
                {
                    AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
                    _assemblyLoadContext.Unload();
                    IPluginDataContext.Instance.SendMessageToHostAsync -= OnSendMesssageFromPlugin;
                    IPluginDataContext.Instance = null;

                    _assemblyLoadContext = null;
                    _pluginAssembly = null;
                    _baiyingPlugin = null;
                    Plugin = null;
                    _WebviewPlugin = null;
                    _ShellMessagePlugin = null;
                    _RpcPlugin = null;
                    _MainwindowPlugin = null;
                    GC.Collect();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"BaiyingPlugin Unload error,{ex}");
            }
        }
    }
}
