/*
 * Hosts a web UI in a WPF WebView2 control, serving its files from an offline ZIP package held in
 * memory instead of from disk. Initialize creates the browser environment, loads the ZIP into
 * _zipFileContents, installs a catch-all resource handler that answers requests from that cache,
 * exposes host objects to script, and then navigates to the package's index.html. Issue messages
 * for the page are queued in _messages until both navigation completion and a page-side DOM-ready
 * message have set their flags, and are then flushed as script calls. A render-process crash
 * triggers a limited number of rebuilds that repeat the same setup steps before closing the owner
 * window.
 */
using MelneTor.InjectionObject.Components.RpcClients;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WidgetShared.Utilities;

namespace MelneTor.Utils
{
    /// <summary>
    /// Manages WebView initialization, configuration and lifecycle
    /// </summary>
    public class WebViewManager : IDisposable
    {
        private Microsoft.Web.WebView2.Wpf.WebView2 _webView;

        /// <summary>
        /// Set by CoreWebView2_NavigationCompleted and cleared on recovery or when a script call
        /// finds the control invalid; together with _is_DOM_loaded it gates every script call into
        /// the page.
        /// </summary>
        private bool _is_navigation_complete = false;
        /// <summary>
        /// Set only by the DOM-loaded listener when the page posts a message whose MessageType is
        /// "DOMLoaded2", so the host page must send that exact value before queued messages are
        /// delivered.
        /// </summary>
        private bool _is_DOM_loaded = false;
        /// <summary>
        /// Pending issue JSON strings, in arrival order, held while the page is not ready;
        /// FlushMessage replays and clears them, and an unrecoverable crash discards them.
        /// </summary>
        private List<string> _messages = new List<string>();

        /// <summary>
        /// Consumer callback for page messages; it can be stored before the WebView exists and is
        /// reattached by Initialize and by recovery, so setting it early is enough.
        /// </summary>
        private Action<MachineFixNotificationWindow.WebMessage> _messageHandler;
        private bool _disposed = false;
        private Window _ownerWindow;
        /// <summary>
        /// Keys are paths relative to the UI root with forward slashes, for example "index.html" or
        /// "js/app.js". The streams are owned here, are only read by copying, and are disposed by
        /// ClearZipCache.
        /// </summary>
        private Dictionary<string, MemoryStream> _zipFileContents = new Dictionary<string, MemoryStream>();
        private string _userDataFolder;
        private string _rootPath = string.Empty;
        private bool _isRecoveryInProgress = false;
        /// <summary>
        /// Kept as fields so each handler can be unsubscribed by reference before a new one is
        /// attached, which prevents the same listener from running twice after recovery.
        /// </summary>
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _domLoadedHandler;
        private EventHandler<CoreWebView2NavigationCompletedEventArgs> _navigationHandler;
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _registeredMessageHandler;
        /// <summary>
        /// Counts recoveries over the manager's whole lifetime; nothing in this class resets it, so
        /// at most MAX_RECOVERY_ATTEMPTS rebuilds happen before the window is closed.
        /// </summary>
        private int _recoveryAttempts = 0;
        private const int MAX_RECOVERY_ATTEMPTS = 3;

        private const string USER_DATA_FOLDER_NAME = "CalmeZo";
        private const string UI_ZIP_FILENAME = "TorneRenUI.zip";
        private const string UI_EXTRACTED_DIRNAME = "TorneRenUI";
        private const string UI_VELVITOR_ZIP_FILENAME = "VelvitorMachineFixNotificationWindowUI.zip";
        private const string UI_VELVITOR_EXTRACTED_DIRNAME = "VelvitorMachineFixNotificationWindowUI";

        /// <summary>
        /// Initialize WebViewManager
        /// </summary>
        /// <param name="webView">WebView2 control</param>
        /// <param name="ownerWindow">Owner window for dispatcher access</param>
        public WebViewManager(Microsoft.Web.WebView2.Wpf.WebView2 webView, Window ownerWindow)
        {
            // Both references are required up front; the window's Dispatcher is used for UI-thread
            // script calls and recovery, and the window is closed when the browser cannot be
            // recovered.
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _ownerWindow = ownerWindow ?? throw new ArgumentNullException(nameof(ownerWindow));
        }

        /// <summary>
        /// Installs a one-shot listener that waits for the page's DOM-ready message, sets
        /// _is_DOM_loaded and flushes queued messages. Before the CoreWebView2 exists this does
        /// nothing, so it is called only after the control has been created.
        /// </summary>
        private void AttachDomLoadedMessageListener()
        {
            if (_webView?.CoreWebView2 == null) return;
            try
            {
                // Removes any listener from a previous call or a previous browser instance so that
                // at most one DOM-loaded listener is attached; failures during removal are
                // ignored.
                if (_domLoadedHandler != null)
                {
                    _webView.CoreWebView2.WebMessageReceived -= _domLoadedHandler;
                }
            }
            catch { }
            _domLoadedHandler = (sender, args) =>
            {
                try
                {
                    // Once the flag is set, the listener removes itself on its next invocation
                    // instead of parsing again.
                    if (_is_DOM_loaded)
                    {
                        try { _webView.CoreWebView2.WebMessageReceived -= _domLoadedHandler; } catch { }
                        return;
                    }
                    if (!string.IsNullOrEmpty(args.WebMessageAsJson))
                    {
                        var webMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<MachineFixNotificationWindow.WebMessage>(args.WebMessageAsJson);
                        // The script injected during setup posts "DOMLoaded", which does not match
                        // this check; only a page message with MessageType "DOMLoaded2" marks the
                        // DOM as loaded.
                        if (webMessage != null && webMessage.MessageType == "DOMLoaded2")
                        {
                            Logger.Log(Logger.Level.Info, "DOM fully loaded");
                            _is_DOM_loaded = true;
                            // Flushing here covers the case where navigation completed first; if
                            // navigation is still pending, FlushMessage returns and
                            // CoreWebView2_NavigationCompleted flushes later.
                            FlushMessage();
                            try { _webView.CoreWebView2.WebMessageReceived -= _domLoadedHandler; } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Error handling DOM loaded message: {ex.Message}");
                }
            };
            _webView.CoreWebView2.WebMessageReceived += _domLoadedHandler;
        }

        /// <summary>
        /// Initialize the WebView with all necessary configuration
        /// </summary>
        /// <param name="handler">CoreWebView2NavigationCompleted event handler</param>
        public async void Initialize(
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler)
        {
            // Declared async void, so callers cannot await completion or observe exceptions; every
            // failure is caught and logged here, and readiness is reported only through the
            // NavigationCompleted handler passed in.
            try
            {
                // Stored so that RecoverWebViewAsync can detach and reattach the same caller
                // handler on a new browser instance.
                _navigationHandler = handler;

                Logger.Log(Logger.Level.Info, "[WebViewManager] Starting WebView initialization");

                // Create user data folder
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The profile folder sits under the user's local application data and is reused
                // across runs and recoveries; Dispose leaves it in place.
                _userDataFolder = Path.Combine(
                    localAppData,
                    $@"Evritra\Vantage\AddinData\{USER_DATA_FOLDER_NAME}\{USER_DATA_FOLDER_NAME}");

                if (!Directory.Exists(_userDataFolder))
                {
                    Directory.CreateDirectory(_userDataFolder);
                    Logger.Log(Logger.Level.Info, $"[WebViewManager] Created user data folder: {_userDataFolder}");
                }
                else
                {
                    Logger.Log(Logger.Level.Info, $"[WebViewManager] Using existing user data folder: {_userDataFolder}");
                }

                // Initialize WebView environment
                var _environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: _userDataFolder,
                    options: new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --in-process-gpu --touch-events --disable-features=msWebOOUI,msPdfOOUI --user-agent=EvritraDeviceAssistant/0.0.1", null, null, false, null)
                    {
                    });

                // Creates the CoreWebView2 in the environment built above, which carries the user
                // data folder and the command-line switches; every following step needs this
                // object and checks it for null.
                if (_webView != null)
                {
                    await _webView.EnsureCoreWebView2Async(_environment);
                    Logger.Log(Logger.Level.Info, "[WebViewManager] CoreWebView2 created successfully");
                }

                // Disable default context menus
                try
                {
                    // Settings failures are only logged as warnings, so a settings error does not
                    // stop the UI package from loading.
                    if (_webView?.CoreWebView2?.Settings != null)
                    {
                        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        _webView.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = false;
                        Logger.Log(Logger.Level.Info, "[WebViewManager] Disabled default context menus");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Warn, $"[WebViewManager] Failed to disable context menus: {ex.Message}");
                }

                // Locate UI package
                string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
                
                // When the assembly location yields no directory, the application base directory
                // is used to find the "offline" folder.
                if (string.IsNullOrEmpty(executingPath))
                {
                    executingPath = AppDomain.CurrentDomain.BaseDirectory;
                }

                string offlinePackageFolder = Path.Combine(executingPath, "offline");
                string zipFilePath = Path.Combine(offlinePackageFolder, UI_ZIP_FILENAME);

                // The client type picks which of the two package names is loaded;
                // LoadZipContentsToMemory makes the same check to pick the expected root folder
                // name, so both must agree.
                if(ClientDetector.GetClientType() == ClientType.Vantage)
                {
                    zipFilePath = Path.Combine(offlinePackageFolder, UI_VELVITOR_ZIP_FILENAME);
                }

                Logger.Log(Logger.Level.Info, $"[WebViewManager] WebView initialized zip path" + zipFilePath);
                // Each failure path below shows a message box and returns before navigation,
                // leaving the control created but blank and with no NavigationCompleted handler
                // attached.
                if (File.Exists(zipFilePath))
                {
                    Logger.Log(Logger.Level.Info, $"[WebViewManager] Found UI package: {zipFilePath}");
                    
                    try
                    {
                        LoadZipContentsToMemory(zipFilePath);
                        // LoadZipContentsToMemory throws when index.html is absent, so reaching
                        // this check without the key is caught as a guard before any navigation is
                        // attempted.
                        if(!_zipFileContents.ContainsKey("index.html"))
                        {
                            System.Windows.MessageBox.Show("Loading UI resurce failed, please restart and try again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    catch (Exception zipEx)
                    {
                        Logger.Log(Logger.Level.Error, $"[WebViewManager] Error loading ZIP contents: {zipEx.Message}");
                        System.Windows.MessageBox.Show("Loading UI resurce failed: " + zipEx.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Warn, $"[WebViewManager] UI package not found: {zipFilePath}");
                    System.Windows.MessageBox.Show("UI package not found: " + zipFilePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Configure WebView with in-memory resources
                ConfigureWebViewNuget(); 
                
                // Inject host objects
                InjectHostObjects();
                
                // Setup navigation
                try
                {
                    // The resource handler and host objects are installed before Navigate, so the
                    // first document load is already served from memory and receives the injected
                    // scripts.
                    AttachDomLoadedMessageListener();
                    if (_webView?.CoreWebView2 != null)
                    {
                        // Scripts added this way run on every later document creation, so this one
                        // applies to the navigation below and to any reload; it posts "DOMLoaded"
                        // when DOMContentLoaded fires.
                        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                            document.addEventListener('DOMContentLoaded', () => {
                                const webMessage = {
                                    MessageType: 'DOMLoaded',
                                    Message: 'DOMLoaded'
                                };
                                window.chrome.webview.postMessage(webMessage);
                            });
                        ");

                        // Reattaches whatever handler was stored earlier; if
                        // RegisterWebViewMessageHandler ran before the CoreWebView2 existed, this
                        // is where its handler actually gets attached.
                        RegisterWebViewMessageHandler(this._messageHandler);
                        
                        // Disable zoom functionality
                        if (_webView.CoreWebView2.Settings != null)
                        {
                            _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                        }
                        
                        Logger.Log(Logger.Level.Info, "[WebViewManager] Navigating to https://appassets/index.html");
                        // The "appassets" host is never mapped to a folder on this path; the
                        // request is answered by the WebResourceRequested handler from the ZIP
                        // cache.
                        _webView.CoreWebView2.Navigate("https://appassets/index.html");
                    }
                }
                catch (Exception navEx)
                {
                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Navigation error: {navEx.Message}");
                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Stack trace: {navEx.StackTrace}");
                }
                // Setup event handlers
                if (this._webView?.CoreWebView2 != null)
                {
                    // Blocks reload and developer-tool shortcuts at the WPF level by marking the
                    // key event handled before it reaches the browser; all other keys pass
                    // through.
                    this._webView.PreviewKeyDown += (sender, e) =>
                    {
                        if (e.Key == System.Windows.Input.Key.F5)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked F5 refresh attempt");
                        }
                        else if (e.Key == System.Windows.Input.Key.R && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked Ctrl+R refresh attempt");
                        }
                        else if (e.Key == System.Windows.Input.Key.F12)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked F12 dev tools attempt");
                        }
                    };

                    // No await separates the Navigate call from these subscriptions, so they are
                    // in place before the navigation's events are dispatched on the UI thread.
                    this._webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                    this._webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                    // The caller's handler is attached after the manager's own, so
                    // CoreWebView2_NavigationCompleted has already set _is_navigation_complete
                    // when the caller is notified of the same event.
                    this._webView.CoreWebView2.NavigationCompleted += handler;
                    this._webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                }

                Logger.Log(Logger.Level.Info, "[WebViewManager] WebView initialized successfully");
            }
            catch (Exception ex)
            {
                // Catches anything outside the inner try blocks, including environment creation,
                // so a failed start only produces log entries.
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error initializing WebView: {ex.Message}");
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Load all files from ZIP package into memory
        /// </summary>
        /// <param name="zipFilePath">Path to the ZIP file</param>
        private void LoadZipContentsToMemory(string zipFilePath)
        {
            // Clear previous cache
            ClearZipCache();

            Logger.Log(Logger.Level.Info, $"[WebViewManager] Loading ZIP contents to memory: {zipFilePath}");

            // Chooses the expected root folder name, matching the package choice made in
            // Initialize.
            ClientType clientType = ClientDetector.GetClientType();
            
            using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                // Check if there are nested folders
                bool hasNestedRootFolder = false;
                string nestedRootFolderPath = "";

                // First pass: looks for a top-level directory entry whose name contains the
                // expected root folder name. For "TorneRenUI/js/" IndexOf and LastIndexOf differ,
                // so it is skipped; "TorneRenUI/" has a single slash at the end and is taken as
                // the root.
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        string rootFolderName = clientType == ClientType.Vantage 
                            ? UI_VELVITOR_EXTRACTED_DIRNAME 
                            : UI_EXTRACTED_DIRNAME;

                        string normalizedFullName = entry.FullName.Replace('\\', '/');
                        // Contains rather than equality is used, so any top-level folder whose
                        // name includes the expected name qualifies, and the first such entry in
                        // archive order wins.
                        if (normalizedFullName.Contains(rootFolderName) && 
                            normalizedFullName.EndsWith("/") && 
                            normalizedFullName.IndexOf('/') == normalizedFullName.LastIndexOf('/'))
                        {
                            nestedRootFolderPath = normalizedFullName;
                            hasNestedRootFolder = true;
                            Logger.Log(Logger.Level.Info, $"[WebViewManager] Detected nested root directory: {nestedRootFolderPath}");
                            break;
                        }
                    }
                }

                // Load all files into memory
                bool foundIndexHtml = false;
                
                // Second pass: every file entry is copied into memory. With root "TorneRenUI/",
                // the entry "TorneRenUI/css/site.css" is stored as "css/site.css", and files
                // outside the root are skipped.
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\"))
                    {
                        string normalizedFullName = entry.FullName.Replace('\\', '/');
                        string relativePath = normalizedFullName;
                        if (hasNestedRootFolder)
                        {
                            // Archives written without directory entries never set
                            // hasNestedRootFolder, so their files keep their full paths as keys
                            // and index.html is then found by the alternate search below.
                            if (!normalizedFullName.StartsWith(nestedRootFolderPath))
                            {
                                continue; 
                            }
                            relativePath = normalizedFullName.Substring(nestedRootFolderPath.Length);
                        }

                        // Strips a leading slash so keys never start with "/", matching the
                        // request handler, which trims the slash from the URI path before looking
                        // keys up.
                        relativePath = relativePath.TrimStart('/');

                        // Log whether index.html is found
                        bool isIndexHtml = relativePath.Equals("index.html", StringComparison.OrdinalIgnoreCase);
                        if (isIndexHtml)
                        {
                            foundIndexHtml = true;
                            Logger.Log(Logger.Level.Info, $"[WebViewManager] Found index.html at path: {normalizedFullName}");
                        }
                        // Each entry is fully copied into its own MemoryStream and rewound,
                        // because the archive and entry streams are closed when this method
                        // returns.
                        using (Stream entryStream = entry.Open())
                        {
                            MemoryStream memoryStream = new MemoryStream();
                            entryStream.CopyTo(memoryStream);
                            memoryStream.Position = 0; 
                            
                            // Indexer assignment means a later entry with the same relative path
                            // replaces an earlier one without disposing the earlier stream.
                            _zipFileContents[relativePath] = memoryStream;
                            Logger.Log(Logger.Level.Debug, $"[WebViewManager] Loaded file: {normalizedFullName} as {relativePath}");
                        }
                    }
                }

                // Check if index.html is found.   
                if (!foundIndexHtml)
                {
                    // Fallback: takes the first entry in archive order named index.html at any
                    // depth, treats its folder as the root and rebuilds the cache from scratch.
                    // For "dist/web/index.html" the root becomes "dist/web/" and "dist/web/app.js"
                    // is stored as "app.js".
                    Logger.Log(Logger.Level.Warn, "[WebViewManager] index.html not found in expected paths, attempting alternate detection");
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.Name.Equals("index.html", StringComparison.OrdinalIgnoreCase))
                        {
                            string normalizedFullName = entry.FullName.Replace('\\', '/');
                            Logger.Log(Logger.Level.Info, $"[WebViewManager] Found index.html in alternate location: {normalizedFullName}");

                            int lastSlashIndex = normalizedFullName.LastIndexOf('/');
                            if (lastSlashIndex >= 0)
                            {
                                // The prefix keeps its trailing slash, so removing it leaves keys
                                // without a leading slash and no TrimStart is needed in this pass.
                                nestedRootFolderPath = normalizedFullName.Substring(0, lastSlashIndex + 1);
                                hasNestedRootFolder = true;

                                // Reload files with the correct path.
                                ClearZipCache();
                                foreach (ZipArchiveEntry entryRetry in archive.Entries)
                                {
                                    if (!entryRetry.FullName.EndsWith("/") && !entryRetry.FullName.EndsWith("\\"))
                                    {
                                        string normalizedRetryName = entryRetry.FullName.Replace('\\', '/');
                                        if (normalizedRetryName.StartsWith(nestedRootFolderPath))
                                        {
                                            // Files outside the new root are dropped; the earlier
                                            // cache was disposed by ClearZipCache, so only the
                                            // rebuilt entries remain.
                                            string relativePath = normalizedRetryName.Substring(nestedRootFolderPath.Length);
                                            using (Stream entryStream = entryRetry.Open())
                                            {
                                                MemoryStream memoryStream = new MemoryStream();
                                                entryStream.CopyTo(memoryStream);
                                                memoryStream.Position = 0;
                                                _zipFileContents[relativePath] = memoryStream;
                                                Logger.Log(Logger.Level.Debug, $"[WebViewManager] Reloaded file: {normalizedRetryName} as {relativePath}");
                                            }

                                            // Check again that the index.html has been located.
                                            if (relativePath.Equals("index.html", StringComparison.OrdinalIgnoreCase))
                                            {
                                                foundIndexHtml = true;
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                }

                Logger.Log(Logger.Level.Info, $"[WebViewManager] Loaded {_zipFileContents.Count} files from ZIP to memory");
                
                // Output debugging information: list all loaded files
                foreach (var key in _zipFileContents.Keys)
                {
                    Logger.Log(Logger.Level.Debug, $"[WebViewManager] Cached file: {key}");
                }

                // The dictionary uses its default ordinal comparison, so an entry named
                // "Index.html" counts as found above but still throws here; the exception is
                // caught by Initialize, which shows it to the user.
                if (!_zipFileContents.ContainsKey("index.html"))
                {
                    throw new FileNotFoundException("The index.html file was not found in the ZIP package.");
                }
            }
        }

        /// <summary>
        /// Clear ZIP file cache to free memory
        /// </summary>
        private void ClearZipCache()
        {
            // Disposes every cached stream before emptying the dictionary; responses already
            // handed to WebView2 use their own copies and are unaffected.
            foreach (var stream in _zipFileContents.Values)
            {
                stream.Dispose();
            }
            _zipFileContents.Clear();
            _rootPath = string.Empty;
        }

        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Logger.Log(Logger.Level.Info, $"[WebViewManager] Navigation completed with status: {e.IsSuccess}, error: {e.WebErrorStatus}");
            
            if (!e.IsSuccess)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Navigation failed with error status: {e.WebErrorStatus}");
            }
            
            // Marks navigation complete even when it failed, so a failed load still releases
            // queued messages once the DOM-ready message has also arrived.
            this._is_navigation_complete = true;
            FlushMessage();
        }

        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] WebView2 process failed. Kind: {e.ProcessFailedKind}, Reason: {e.Reason}");

                // If the rendering process exits unexpectedly, attempt recovery.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || 
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    // Only render-process exits or hangs are retried, and only while the attempt
                    // budget remains and no rebuild is running; every other failure kind goes
                    // straight to closing the window.
                    if (_recoveryAttempts < MAX_RECOVERY_ATTEMPTS && !_isRecoveryInProgress)
                    {
                        _recoveryAttempts++;
                        Logger.Log(Logger.Level.Warn, $"[WebViewManager] Attempting to recover WebView2 (attempt {_recoveryAttempts}/{MAX_RECOVERY_ATTEMPTS})");
                        
                        // Clearing both flags sends any PostMessageToWebView calls made during
                        // recovery into the queue, to be delivered after the rebuilt page signals
                        // readiness.
                        _is_navigation_complete = false; 
                        _is_DOM_loaded = false;
                        
                        if (_ownerWindow != null && !_ownerWindow.Dispatcher.HasShutdownStarted)
                        {
                            // The rebuild is queued on the owner's dispatcher rather than run
                            // inside the event handler; if it throws, the user is told and the
                            // window is closed.
                            _ownerWindow.Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                try
                                {
                                    await RecoverWebViewAsync();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Recovery failed: {ex.Message}");
                                    ShowErrorAndClose();
                                }
                            }));
                        }
                        return;
                    }
                }

                // Reached when the budget is spent, a rebuild is already running, or the failure
                // kind is not retried; queued messages are discarded because they will never be
                // delivered.
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Cannot recover from process failure (attempts: {_recoveryAttempts})");
                _messages.Clear();
                
                if (_ownerWindow != null && !_ownerWindow.Dispatcher.HasShutdownStarted)
                {
                    _ownerWindow.Dispatcher.BeginInvoke(new Action(() => ShowErrorAndClose()));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error in ProcessFailed handler: {ex.Message}");
            }
        }

        private void ShowErrorAndClose()
        {
            try
            {
                Logger.Log(Logger.Level.Warn, "[WebViewManager] Browser process crashed. The window will be closed.");

                // The modal message box blocks until dismissed, and the window is closed only
                // afterwards.
                System.Windows.MessageBox.Show(
                    "The browser process has crashed and could not be recovered. The notification window will be closed.",
                    "Browser Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                _ownerWindow?.Close();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error closing window: {ex.Message}");
            }
        }

        private async Task RecoverWebViewAsync()
        {
            // Guards against overlapping rebuilds; the flag is cleared in the finally block, so a
            // failed rebuild does not block a later attempt.
            if (_isRecoveryInProgress)
            {
                Logger.Log(Logger.Level.Warn, "[WebViewManager] Recovery already in progress, skipping");
                return;
            }

            _isRecoveryInProgress = true;

            try
            {
                Logger.Log(Logger.Level.Info, "[WebViewManager] Starting WebView2 recovery process");
                
                // Unsubscribe from events to prevent duplicate subscriptions or errors during recovery.
                try
                {
                    // Detaches every handler this class attaches so the rebuilt browser does not
                    // receive duplicates; the handler from RegisterWebViewMessageHandler is
                    // replaced later by its own re-registration.
                    if (_webView?.CoreWebView2 != null)
                    {
                        if (_domLoadedHandler != null)
                        {
                            _webView.CoreWebView2.WebMessageReceived -= _domLoadedHandler;
                        }
                        _webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                        _webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                        if (_navigationHandler != null)
                        {
                            _webView.CoreWebView2.NavigationCompleted -= _navigationHandler;
                        }
                        _webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Warn, $"[WebViewManager] Error unsubscribing events during recovery: {ex.Message}");
                }

                // A short fixed pause before the browser is recreated.
                await Task.Delay(500);
                // Reuses the existing environment when the CoreWebView2 is still reachable and
                // creates a new one with the same profile folder and switches only when it is not.
                var _environment = _webView?.CoreWebView2?.Environment ?? await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: _userDataFolder,
                    options: new CoreWebView2EnvironmentOptions(
                        "--autoplay-policy=no-user-gesture-required --in-process-gpu --touch-events --disable-features=msWebOOUI,msPdfOOUI --user-agent=EvritraDeviceAssistant/0.0.1", 
                        null, null, false, null));

                if (_webView != null)
                {
                    await _webView.EnsureCoreWebView2Async(_environment);
                    Logger.Log(Logger.Level.Info, "[WebViewManager] CoreWebView2 recreated successfully");
                }

                try
                {
                    if (_webView?.CoreWebView2?.Settings != null)
                    {
                        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        _webView.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = false;
                    }
                }
                catch { }

                // Repeats Initialize's setup order: resource handler, host objects, DOM-ready
                // listener, then the document script, before navigating again.
                ConfigureWebViewNuget();
                InjectHostObjects();
                AttachDomLoadedMessageListener();
                
                // Add the script
                if (_webView?.CoreWebView2 != null)
                {
                    await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    document.addEventListener('DOMContentLoaded', () => {
                        const webMessage = {
                            MessageType: 'DOMLoaded',
                            Message: 'DOMLoaded'
                        };
                        window.chrome.webview.postMessage(webMessage);
                    });
                ");

                    RegisterWebViewMessageHandler(this._messageHandler);
                    
                    if (_webView.CoreWebView2.Settings != null)
                    {
                        _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    }

                    // Adds another key handler on the WPF control with each recovery; it repeats
                    // the same key checks as the one added by Initialize.
                    _webView.PreviewKeyDown += (sender, e) =>
                    {
                        if (e.Key == Key.F5)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked F5 refresh attempt");
                        }
                        else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked Ctrl+R refresh attempt");
                        }
                        else if (e.Key == Key.F12)
                        {
                            e.Handled = true;
                            Logger.Log(Logger.Level.Info, "[WebViewManager] Blocked F12 dev tools attempt");
                        }
                    };

                    // Re-register event handlers
                    _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                    _webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                    // Only the handler given to Initialize is reattached; handlers added through
                    // RegisterWebViewNavigationComplete or RegisterNavigationCompletedHandler are
                    // not tracked and are not restored here.
                    if (_navigationHandler != null)
                    {
                        _webView.CoreWebView2.NavigationCompleted += _navigationHandler;
                    }
                    _webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                    // Navigate
                    _webView.CoreWebView2.Navigate("https://appassets/index.html");
                }

                Logger.Log(Logger.Level.Info, "[WebViewManager] WebView2 recovery completed successfully");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Failed to recover WebView2: {ex.Message}");
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Stack trace: {ex.StackTrace}");
                throw;
            }
            finally
            {
                _isRecoveryInProgress = false;
            }
        }

        /// <summary>
        /// Inject host objects into WebView
        /// </summary>
        private void InjectHostObjects()
        {
            try
            {
                // Set WebView2 settings to allow host object injection
                try
                {
                    // Host objects must be allowed before AddHostObjectToScript is called; a
                    // failure here is logged and the method carries on with the additions.
                    if (_webView?.CoreWebView2?.Settings != null)
                    {
                        _webView.CoreWebView2.Settings.AreHostObjectsAllowed = true;
                        _webView.CoreWebView2.Settings.IsScriptEnabled = true;
                    }
                }
                catch (Exception settingsEx)
                {
                    Logger.Log(Logger.Level.Error, $"[InjectHostObjects] Failed to configure WebView2 settings: {settingsEx.Message}");
                }

                // Add host objects
                try
                {
                    if (_webView?.CoreWebView2 != null)
                    {
                        // Exposes three objects to page script under the names given; the RPC
                        // wrapper is created fresh on each call and bound to the owner window's
                        // dispatcher.
                        _webView.CoreWebView2.AddHostObjectToScript("vantageAPI", MelneTor.InjectionObject.VantageAPI.Intance);
                        _webView.CoreWebView2.AddHostObjectToScript("vantageRpcClient", new InjectionObject.Components.RpcClients.VantageRpcClientWrapper(new VantageUiDispatcher(_ownerWindow)));
                        _webView.CoreWebView2.AddHostObjectToScript("WindowManage", MelneTor.InjectionObject.Components.WindowManage.Instance);
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Warn, $"[WebViewManager] _webView?.CoreWebView2 is null");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Failed to inject WindowManage host object: {ex}");
                }
                try
                {
                    // Runs in its own try block, so a failure to add host objects does not prevent
                    // this step, and the reverse also holds.
                    InjectionObject.Components.WindowManage.Instance.InitDarkMode();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Error, $"[WebViewManager] Failed to init dark mode: {ex}");
                }

                    Logger.Log(Logger.Level.Info, $"[WebViewManager] Host objects added successfully via AddHostObjectToScript");

                // The bridge script builds window.VantageShellExtension.Logger from synchronous
                // host-object calls, prefixing each message with "[webapp]". It runs 150 ms after
                // DOMContentLoaded, then checks again 200 ms later and rebuilds the bridge if page
                // code has replaced Logger with a function.
                string script = @"
                    (function() {
                        try {
                            const setupLoggerBridge = () => {
                                if (window.chrome && window.chrome.webview && window.chrome.webview.hostObjects) {
                                    try {
                                        // Ensure that the VantageShellExtension object exists

                                        const vantageAPI = window.chrome.webview.hostObjects.sync.vantageAPI;
                                        if (vantageAPI && vantageAPI.Logger) {
                                            // Ensure that the VantageShellExtension object exists
                                            if (!window.VantageShellExtension) {
                                                window.VantageShellExtension = {};
                                            }
                                            
                                            // Bridge Logger - Create instance objects instead of classes
                                            window.VantageShellExtension.Logger = {
                                               trace: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    vantageAPI.Logger.Trace(msg);
                                                },
                                                debug: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    vantageAPI.Logger.Debug(msg);
                                                },
                                                info: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    vantageAPI.Logger.Info(msg);
                                                },
                                                warn: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    vantageAPI.Logger.Warn(msg);
                                                },
                                                error: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    console.log('[Logger.error]', msg);
                                                    vantageAPI.Logger.Error(msg);
                                                },
                                                fatal: (message) => {
                                                    const msg = `[webapp] ${message}`;
                                                    console.log('[Logger.fatal]', msg);
                                                    vantageAPI.Logger.Fatal(msg);
                                                }
                                            };
                                            
                                            console.log('[Bridge] VantageShellExtension.Logger bridged successfully');
                                            
                                            window.VantageShellExtension.Logger.info('[Bridge] Logger bridge test message');
                                            
                                            return true;
                                        }
                                    } catch (ex) {
                                        console.error('[Bridge] Error bridging Logger:', ex);
                                    }
                                }
                                return false;
                            };
                            
                            // Listen for the DOMContentLoaded event to ensure bridging is done after the page has finished loading.
                            const initBridge = () => {
                                console.log('[Bridge] Initializing logger bridge...');
                                
                                // Defer execution to ensure that main.js has been fully executed.
                                setTimeout(() => {
                                    if (setupLoggerBridge()) {
                                        console.log('[Bridge] Logger bridge setup completed');
                                        
                                        // Delay again to ensure re-bridging after setupVantageApiShim is executed
                                        setTimeout(() => {
                                            if (window.VantageShellExtension && typeof window.VantageShellExtension.Logger === 'function') {
                                                console.log('[Bridge] Detected Logger was overwritten by main.js, re-bridging...');
                                                setupLoggerBridge();
                                            }
                                        }, 200);
                                    } else {
                                        console.warn('[Bridge] Logger bridge setup failed');
                                    }
                                }, 150);
                            };
                            
                            if (document.readyState === 'loading') {
                                document.addEventListener('DOMContentLoaded', initBridge);
                            } else {
                                initBridge();
                            }
                            
                        } catch (error) {
                            console.error('[Bridge] Bridge script error:', error);
                        }
                    })();
                ";

                if (_webView?.CoreWebView2 != null)
                {
                    // The returned task is not awaited, so registration finishes asynchronously;
                    // since it is queued before Navigate, the script applies to that navigation.
                    _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                    Logger.Log(Logger.Level.Info, "[WebViewManager] Host objects and bridge script injected successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error injecting host objects: {ex.Message}");
            }
        }




        /// <summary>
        /// Configure WebView resource requests from memory
        /// </summary>
        private void ConfigureWebViewNuget()
        {
            // Remove any existing filter before registering it again
            try
            {
                // Clears the catch-all filter first so a repeated call, as in recovery, does not
                // leave an extra filter registration behind.
                if (_webView?.CoreWebView2 != null)
                {
                    _webView.CoreWebView2.RemoveWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warn, $"[ConfigureWebView] Error removing existing filters: {ex.Message}");
            }
            Logger.Log(Logger.Level.Info, $"[ConfigureWebView] Configuring WebView with {_zipFileContents.Count} files in memory");

            
            // The filter "*" with context All sends every request the page makes, for any host,
            // through the handler below, which answers from the ZIP cache by path alone.
            if (_webView?.CoreWebView2 != null)
            {
                // Register filters and handlers
                _webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                
                // Lookup order: empty path or "index.html", then an exact key, then a root
                // "logo.svg" for any path ending in that name, then a case-insensitive key scan.
                // If nothing matches, or the environment is null, Response is left unset and the
                // request proceeds normally.
                _webView.CoreWebView2.WebResourceRequested += (sender, args) =>
                {
                    try
                    {
                        string uri = args.Request?.Uri;
                        if (string.IsNullOrEmpty(uri))
                        {
                            Logger.Log(Logger.Level.Warn, "[WebResourceRequested] Request Uri is null or empty.");
                            return;
                        }
                        var requestUri = new Uri(uri);
                        string path = requestUri.AbsolutePath.TrimStart('/');

                        Logger.Log(Logger.Level.Debug, $"[WebResourceRequested] Request URI: {requestUri}");

                        var environment = _webView.CoreWebView2.Environment;
                        if(environment == null)
                        {
                            Logger.Log(Logger.Level.Warn, "[WebResourceRequested] WebView2 CoreWebView2 or Environment is not initialized");
                        }

                        // Handle empty path or index.html request
                        if (string.IsNullOrEmpty(path) || path == "index.html")
                        {
                            
                            // Attempt to load from memory first
                            if (_zipFileContents.TryGetValue("index.html", out MemoryStream indexHtmlStream))
                            {
                                // Each response gets its own copy because the cached stream is
                                // shared across requests; rewinding first matters because the
                                // previous copy left it positioned at the end.
                                indexHtmlStream.Position = 0;
                                
                                // Create a copy of the stream (to avoid "Stream is closed" errors)
                                MemoryStream copiedStream = new MemoryStream();
                                indexHtmlStream.CopyTo(copiedStream);
                                copiedStream.Position = 0;
                                
                                if (environment != null)
                                {
                                    var indexHtmlResponse = environment.CreateWebResourceResponse(
                                        copiedStream, 
                                        200, 
                                        "OK", 
                                        "Content-Type: text/html\r\n" +
                                        "Access-Control-Allow-Origin: *\r\n" +
                                        "Cross-Origin-Resource-Policy: cross-origin");
                                    args.Response = indexHtmlResponse;
                                    
                                    Logger.Log(Logger.Level.Debug, "[WebResourceRequested] Served index.html");
                                    return;
                                }
                            }
                        }

                        // Direct matching
                        if (_zipFileContents.TryGetValue(path, out MemoryStream memoryStream))
                        {
                            // Reset memory stream position
                            memoryStream.Position = 0;
                            
                            // Create a copy of the stream
                            MemoryStream copiedStream = new MemoryStream();
                            memoryStream.CopyTo(copiedStream);
                            copiedStream.Position = 0;
                            
                            
                            // Headers allow cross-origin reads, so page content from another
                            // origin can load these responses; the content type comes from the
                            // file extension.
                            if (environment != null)
                            {
                                string contentType = GetContentType(path);
                                var response = environment.CreateWebResourceResponse(
                                    copiedStream, 
                                    200, 
                                    "OK", 
                                    $"Content-Type: {contentType}\r\n" +
                                    $"Access-Control-Allow-Origin: *\r\n" +  // Allow cross-origin requests
                                    $"Cross-Origin-Resource-Policy: cross-origin");
                                args.Response = response;
                                
                                Logger.Log(Logger.Level.Debug, $"[WebResourceRequested] Served file: {path} (type: {contentType})");
                                return;
                            }
                        }

                        // Handle common files directly.
                        if (path.EndsWith("logo.svg") && _zipFileContents.TryGetValue("logo.svg", out MemoryStream logoStream))
                        {
                            // Serves the root "logo.svg" for a request such as
                            // "assets/img/logo.svg" that missed the exact lookup; any path ending
                            // in that text matches, including "mylogo.svg".
                            logoStream.Position = 0;
                            MemoryStream copiedStream = new MemoryStream();
                            logoStream.CopyTo(copiedStream);
                            copiedStream.Position = 0;
                            
                            if (environment != null)
                            {
                                var response = environment.CreateWebResourceResponse(
                                    copiedStream, 
                                    200, 
                                    "OK", 
                                    $"Content-Type: image/svg+xml\r\n" +
                                    $"Access-Control-Allow-Origin: *\r\n" +
                                    $"Cross-Origin-Resource-Policy: cross-origin");
                                args.Response = response;
                                
                                Logger.Log(Logger.Level.Debug, $"[WebResourceRequested] Served logo.svg from root directory");
                                return;
                            }
                        }

                        // Attempt to find the file in memory (case-insensitive matching)
                        var matchedKey = _zipFileContents.Keys.FirstOrDefault(k => 
                            k.Equals(path, StringComparison.OrdinalIgnoreCase));
                        
                        // The case-insensitive match is a linear scan of all keys, so it costs
                        // more than the dictionary lookup and is reached only after the exact
                        // lookups have failed.
                        if (matchedKey != null)
                        {
                            MemoryStream stream = _zipFileContents[matchedKey];
                            stream.Position = 0;
                            
                            // Create a copy of the stream
                            MemoryStream copiedStream = new MemoryStream();
                            stream.CopyTo(copiedStream);
                            copiedStream.Position = 0;
                            
                            string contentType = GetContentType(matchedKey);
                            
                            
                            if (environment != null)
                            {
                                var response = environment.CreateWebResourceResponse(
                                    copiedStream, 
                                    200, 
                                    "OK", 
                                    $"Content-Type: {contentType}\r\n" +
                                    $"Access-Control-Allow-Origin: *\r\n" +
                                    $"Cross-Origin-Resource-Policy: cross-origin");
                                args.Response = response;
                                
                                Logger.Log(Logger.Level.Debug, $"[WebResourceRequested] Served file (case-insensitive): {matchedKey}");
                                return;
                            }
                        }

                        // File not found
                        Logger.Log(Logger.Level.Warn, $"[WebResourceRequested] File not found: {path}");
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, such as a URI that cannot be parsed, are logged and the
                        // request continues without a response set.
                        Logger.Log(Logger.Level.Error, $"[WebResourceRequested] Error handling request: {ex.Message}");
                    }
                };

                if (_webView.CoreWebView2.Settings != null)
                {
                    // This overrides the user agent given by the environment's command-line
                    // switch, so pages see this value.
                    _webView.CoreWebView2.Settings.UserAgent = "CalmeZo/0.0.1";
                }
                
                // Add navigation event logging
                _webView.CoreWebView2.NavigationStarting += (sender, args) =>
                {
                    Logger.Log(Logger.Level.Debug, $"[NavigationStarting] Navigation starting to: {args.Uri}");
                };
            }
        }


        /// <summary>
        /// Configure WebView offline resource serving and settings (legacy method for reference)
        /// </summary>
        /// <param name="webPath">Web resources path</param>
        private void ConfigureWebViewOffline(string webPath)
        {
            // Serves files from a folder on disk rather than from memory: "/assets/" requests are
            // answered from the folder by the handler, and the "appassets" host is mapped to the
            // same folder for everything else.
            if (_webView?.CoreWebView2 != null)
            {
                // Filter request
                _webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

                _webView.CoreWebView2.WebResourceRequested += (sender, args) =>
                {
                    string uri = args.Request?.Uri;

                    if (string.IsNullOrEmpty(uri))
                    {
                        Logger.Log(Logger.Level.Warn, "[WebResourceRequested] Request Uri is null or empty.");
                        return;
                    }

                    // Only paths that start with "/assets/" are handled; any other request falls
                    // through to the virtual host mapping set up below.
                    var requestUri = new Uri(uri);
                    // Check whether the URI contains "/assets/"
                    if (requestUri.AbsolutePath.StartsWith("/assets/"))
                    {
                        // Map the URI to the local assets directory
                        string relativePath = requestUri.AbsolutePath.TrimStart('/');
                        string localFilePath = Path.Combine(webPath, relativePath);

                        if (File.Exists(localFilePath))
                        {
                            // The response is built from a FileStream inside a using block, so the
                            // stream is disposed as soon as the handler returns.
                            using (var stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read))

                            {
                                if (_webView?.CoreWebView2?.Environment != null)
                                {
                                    var response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                                    stream,
                                    200,
                                    "OK",
                                    $"Content-Type: {GetContentType(localFilePath)}");
                                    args.Response = response;
                                    return;
                                }
                                else
                                {
                                    Logger.Log(Logger.Level.Warn, "[WebResourceRequested]  WebView2 CoreWebView2 or Environment is not initialized");
                                }
                            }
                        }
                    }
                };

                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "appassets", // The virtual hostname, which must match the baseUrl（https://appassets/index.html）
                    webPath, // Physical path (dist/ directory)
                    CoreWebView2HostResourceAccessKind.Allow);

                if (_webView.CoreWebView2.Settings == null)
                {
                    Logger.Log(Logger.Level.Warn, "[ConfigureWebViewOffline] WebView2 CoreWebView2 or Settings is not initialized.");
                    return;
                }

                _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                _webView.CoreWebView2.Settings.UserAgent = "EvritraDeviceAssistant/0.0.1";
            }
        }

        /// <summary>
        /// Handles messages that carry a MessageType by passing them to _messageHandler; the lambda
        /// from RegisterWebViewMessageHandler handles those without one. A deserialized message
        /// therefore reaches the consumer once, through one path or the other.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string message = e.WebMessageAsJson;
                Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Received message: {message}");
                
                MachineFixNotificationWindow.WebMessage webMessage = null;
                bool messageHandled = false;

                try
                {
                    // A page call such as postMessage("text") arrives as a JSON string, not an
                    // object, so this throws and the fallback JObject.Parse throws too; both
                    // failures are only logged.
                    webMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<MachineFixNotificationWindow.WebMessage>(message);
                    
                    if (webMessage != null && !string.IsNullOrEmpty(webMessage.MessageType))
                    {
                        Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Primary deserialization succeeded, MessageType: {webMessage.MessageType}");
                        _messageHandler?.Invoke(webMessage);
                        messageHandled = true;
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Primary deserialization returned null or empty MessageType");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Warn, $"[WebMessageReceived] Primary deserialization failed, trying fallback: {ex.Message}");
                }

                // The fallback reads a lowercase "type" property instead of MessageType and acts
                // only on "MOUSE_DOWN"; if such a message also deserializes, the registered
                // handler passes it to the consumer as well.
                if (!messageHandled)
                {
                    Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Trying fallback parsing for: {message}");

                    try
                    {
                        var jObj = Newtonsoft.Json.Linq.JObject.Parse(message);
                        var typeToken = jObj["type"]; 
                        
                        if (typeToken != null)
                        {
                            string msgType = typeToken.ToString();
                            Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Fallback parsed type: {msgType}");

                            if (msgType == "MOUSE_DOWN")
                            {
                                Logger.Log(Logger.Level.Info, "[CoreWebView2_WebMessageReceived] MOUSE_DOWN detected, invoking StartDrag");
                                
                                // Invoke blocks this handler until StartDrag has run on the
                                // notification window's own dispatcher.
                                TorneRen.NotificationWindow.Instance.Dispatcher.Invoke(() =>
                                {
                                    TorneRen.NotificationWindow.Instance.StartDrag();
                                });
                                
                                messageHandled = true;
                                Logger.Log(Logger.Level.Info, "[CoreWebView2_WebMessageReceived] MOUSE_DOWN handled successfully");
                            }
                            else
                            {
                                Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Unhandled fallback type: {msgType}");
                            }
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Warn, $"[CoreWebView2_WebMessageReceived] Fallback: 'type' token is null");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Level.Warn, $"[WebMessageReceived] Fallback parse failed: {ex.Message}");
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Info, $"[CoreWebView2_WebMessageReceived] Message already handled by primary handler");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error processing message: {ex.Message}");
            }
        }


        /// <summary>
        /// Register a message handler for WebView messages
        /// </summary>
        /// <param name="handler">Message handler action</param>
        public void RegisterWebViewMessageHandler(Action<MachineFixNotificationWindow.WebMessage> handler)
        {
            // Storing the handler always succeeds; attaching it needs the CoreWebView2, so before
            // Initialize has created it the error below is logged and Initialize attaches it
            // later.
            _messageHandler = handler;

            if (_webView?.CoreWebView2 != null)
            {
                // Removing the previous lambda keeps a single registered handler even though
                // Initialize and recovery both call this method.
                if (_registeredMessageHandler != null)
                {
                    _webView.CoreWebView2.WebMessageReceived -= _registeredMessageHandler;
                }
                _registeredMessageHandler = (sender, e) =>
                {
                    try
                    {
                        var webMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<MachineFixNotificationWindow.WebMessage>(e.WebMessageAsJson);
                        if (webMessage != null)
                        {
                            // Passes on only messages without a MessageType; messages that have
                            // one are left to CoreWebView2_WebMessageReceived so the consumer is
                            // not called twice.
                            if (string.IsNullOrEmpty(webMessage.MessageType))
                            {
                                _messageHandler?.Invoke(webMessage);
                            }
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Warn, $"[RegisterWebViewMessageHandler] Failed to deserialize message: {e.WebMessageAsJson}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Level.Error, $"[RegisterWebViewMessageHandler] Error processing message: {ex.Message}");
                    }
                };
                _webView.CoreWebView2.WebMessageReceived += _registeredMessageHandler;
                
                Logger.Log(Logger.Level.Info, "[RegisterWebViewMessageHandler] WebView message handler registered");
            }
            else
            {
                Logger.Log(Logger.Level.Error, "[RegisterWebViewMessageHandler] WebView or CoreWebView2 is null");
            }
        }

        /// <summary>
        /// Register navigation completed handler
        /// </summary>
        /// <param name="handler">Navigation completed handler</param>
        public void RegisterWebViewNavigationComplete(EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> handler)
        {
            // Works only once the CoreWebView2 exists, after Initialize's await has completed;
            // handlers added here are not reattached by RecoverWebViewAsync.
            if (_webView?.CoreWebView2 != null)
            {
                _webView.CoreWebView2.NavigationCompleted += handler;
                Logger.Log(Logger.Level.Info, "[RegisterWebViewNavigationComplete] NavigationCompleted handler registered");
            }
            else
            {
                Logger.Log(Logger.Level.Warn, "[RegisterWebViewNavigationComplete] WebView or CoreWebView2 is null, handler not registered");
            }
        }

        private void FlushMessage()
        {
            // Called from both readiness events; whichever arrives second finds both flags true
            // and delivers the queue.
            if (this._is_navigation_complete == false || this._is_DOM_loaded == false)
            {
                return;
            }
            // Both flags are true at this point, so each PostMessageToWebView call sends its
            // script instead of adding to _messages, and the list is cleared after the loop.
            foreach (string message in this._messages)
            {
                PostMessageToWebView(message);
            }
            this._messages.Clear();
        }

        /// <summary>
        /// Post message to WebView to add an issue
        /// </summary>
        /// <param name="issueJson">JSON string of the issue</param>
        public void PostMessageToWebView(string issueJson)
        {
            // Queues rather than drops while the page is not ready; the message is sent later by
            // FlushMessage in the order it arrived.
            if (this._is_navigation_complete == false || this._is_DOM_loaded == false)
            {
                this._messages.Add(issueJson);
                return;
            }

            try
            {
                if (_webView?.CoreWebView2 == null)
                {
                    Logger.Log(Logger.Level.Error, "[WebViewManager] Cannot post message: CoreWebView2 is null or disposed");
                    return;
                }
                
                // Ensure UI thread access
                _ownerWindow.Dispatcher.Invoke(() =>
                {
                    // The JSON is inserted directly as the script argument, so issueJson must be a
                    // valid JavaScript expression: '{"id":1}' becomes window.addIssue({"id":1}).
                    // The script's task is not awaited, so script errors are not reported here.
                    string scriptExecute = $"window.addIssue({issueJson})";
                    Logger.Log(Logger.Level.Info, $"[PostMessageToWebView]: {scriptExecute}");
                    if (_webView?.CoreWebView2 != null)
                    {
                        _webView.CoreWebView2.ExecuteScriptAsync(scriptExecute);
                    }
                });
            }
            catch (InvalidOperationException ex)
            {
                // Resetting both flags makes later calls queue again until a fresh navigation and
                // DOM-ready message arrive, as after a recovery.
                Logger.Log(Logger.Level.Error, $"[WebViewManager] WebView2 is no longer valid (likely crashed): {ex.Message}");
                _is_navigation_complete = false;
                _is_DOM_loaded = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error posting message: {ex.Message}");
            }
        }

        /// <summary>
        /// Clear all issues in WebView
        /// </summary>
        public void ClearAllIssuesInWebView()
        {
            // Unlike PostMessageToWebView this does not queue, so a clear requested before the
            // page is ready is lost and issues queued earlier are still delivered afterwards.
            if (this._is_navigation_complete == false || this._is_DOM_loaded == false)
            {
                Logger.Log(Logger.Level.Info, "[ClearAllIssuesInWebView] WebView not ready, skipping clear");
                return;
            }
            try
            {
                if (_webView?.CoreWebView2 == null)
                {
                    Logger.Log(Logger.Level.Error, "[WebViewManager] Cannot clear issues: CoreWebView2 is null or disposed");
                    return;
                }
                
                // Ensure UI thread access
                _ownerWindow.Dispatcher.Invoke(() =>
                {
                    string scriptExecute = $"window.clearIssues()";
                    Logger.Log(Logger.Level.Info, $"[ClearAllIssuesInWebView]: {scriptExecute}");
                    if (_webView?.CoreWebView2 != null)
                    {
                        _webView.CoreWebView2.ExecuteScriptAsync(scriptExecute);
                    }
                });
            }
            catch (InvalidOperationException ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] WebView2 is no longer valid (likely crashed): {ex.Message}");
                _is_navigation_complete = false;
                _is_DOM_loaded = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WebViewManager] Error clearing issues: {ex.Message}");
            }
        }

        /// <summary>
        /// Get content type based on file extension
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>MIME type</returns>
        private string GetContentType(string filePath)
        {
            // The extension is lowercased first, so "app.JS" maps to "application/javascript"; a
            // name with no extension, or an unlisted one, gets "application/octet-stream".
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            
            switch (extension)
            {
                case ".html":
                    return "text/html";
                case ".css":
                    return "text/css";
                case ".js":
                    return "application/javascript";
                case ".png":
                    return "image/png";
                case ".jpg":
                    return "image/jpeg";
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".svg":
                    return "image/svg+xml";
                case ".json":
                    return "application/json";
                case ".woff":
                    return "font/woff";
                case ".woff2":
                    return "font/woff2";
                case ".ttf":
                    return "font/ttf";
                case ".eot":
                    return "application/vnd.ms-fontobject";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Dispose WebView and related resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose implementation
        /// </summary>
        /// <param name="disposing">Whether managed resources are being disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeated calls do nothing; managed cleanup runs only when called
            // from Dispose(), not from the finalizer.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clean up WebView resources
                    try
                    {
                        if (_webView?.CoreWebView2 != null)
                        {
                            // Unsubscribe events
                            if (_domLoadedHandler != null)
                            {
                                try { _webView.CoreWebView2.WebMessageReceived -= _domLoadedHandler; } catch { }
                                _domLoadedHandler = null;
                            }
                            _webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                            _webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                            _webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                            // Stops any navigation or load in progress; the control itself belongs
                            // to the window and is not disposed here.
                            _webView.CoreWebView2.Stop();
                        }
                        
                        // Clear ZIP file cache
                        ClearZipCache();
                        // Only the in-memory cache is released; the browser profile folder on disk
                        // is kept for later runs.
                        Logger.Log(Logger.Level.Info, $"[Dispose] Preserving user data folder: {_userDataFolder}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Level.Error, $"[WebViewManager] Error disposing WebView: {ex.Message}");
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Destructor to ensure resources are released
        /// </summary>
        ~WebViewManager()
        {
            // Passes false, so the finalizer touches no managed objects and only sets _disposed.
            Dispose(false);
        }

        /// <summary>
        /// Register NavigationCompleted handler
        /// </summary>
        /// <param name="handler">NavigationCompleted handler</param>
        public void RegisterNavigationCompletedHandler(EventHandler<CoreWebView2NavigationCompletedEventArgs> handler)
        {
            // Behaves the same as RegisterWebViewNavigationComplete: it needs an existing
            // CoreWebView2, and recovery does not restore the handler.
            if (_webView?.CoreWebView2 != null)
            {
                _webView.CoreWebView2.NavigationCompleted += handler;
                Logger.Log(Logger.Level.Info, "[RegisterNavigationCompletedHandler] NavigationCompleted handler registered");
            }
            else
            {
                Logger.Log(Logger.Level.Warn, "[RegisterNavigationCompletedHandler] WebView or CoreWebView2 is null, handler not registered");
            }
        }
    }
}
