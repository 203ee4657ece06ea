/*
 * Keeps one shared registry of script callbacks, keyed by lowercased event name, and pushes
 * dark-mode theme changes to them. Callers register through AddEventListener. NotifyThemeChanged
 * and InitDarkMode store the theme in IsDarkModeValue and route it through TriggerEvent.
 * TriggerEvent invokes each callback via COMHelper on the main window's dispatcher and drops any
 * callback that fails. IsDarkMode reads the stored value back. The listener dictionary is a plain
 * Dictionary with no locking around it.
 */
using MelneTor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using WidgetShared.Utilities;
using static MachineFixNotificationWindow.WebMessageHandler;

namespace MelneTor.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class WindowManage
    {
        #region single instance
        private WindowManage() { }
        /// <summary>
        /// Lazy in its default mode builds the single instance on the first read of Instance, even
        /// when several threads read it at once.
        /// </summary>
        private static readonly Lazy<WindowManage> _instance = new Lazy<WindowManage>(() => new WindowManage());
        public static WindowManage Instance => _instance.Value;
        #endregion
        #region event
        /// <summary>
        /// Returns the value last stored by NotifyUI, which is false until a notify call runs.
        /// </summary>
        public bool IsDarkMode()
        {
            Logger.Log(Logger.Level.Info, $"UI get IsDarkMode {IsDarkModeValue}");
            return IsDarkModeValue;
        }

        public event Action<bool> darkModeThemeChanged;
        /// <summary>
        /// Keys are lowercased event names. Each list holds callback objects in the order they were
        /// added, with no duplicates.
        /// </summary>
        private readonly Dictionary<string, List<object>> _eventListeners = new Dictionary<string, List<object>>();
        public void AddEventListener(string eventName, object callback)
        {
            if (string.IsNullOrEmpty(eventName) || callback == null)
            {
                return;
            }
            
            try
            {
                // Lowercasing makes "darkModeThemeChanged" and "DARKMODETHEMECHANGED" share one
                // list, and it matches the key TriggerEvent computes.
                string key = eventName.ToLowerInvariant();
                if (!_eventListeners.ContainsKey(key))
                {
                    _eventListeners[key] = new List<object>();
                }

                // Adding the same callback a second time is ignored, so it is still invoked once
                // per event.
                if (!_eventListeners[key].Contains(callback))
                {
                    _eventListeners[key].Add(callback);
                }
                
                Logger.Log(Logger.Level.Info, $"[WindowManage] Added event listener for '{eventName}'. Total listeners: {_eventListeners[key].Count}");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "[WindowManage] Failed to add event listener for '" + eventName + "': " + ex.Message);
            }
        }

        public void RemoveEventListener(string eventName, object callback)
        {
            if (string.IsNullOrEmpty(eventName) || callback == null)
            {
                return;
            }
            
            try
            {
                string key = eventName.ToLowerInvariant();
                if (_eventListeners.ContainsKey(key))
                {
                    // Removing a callback that is not in the list changes nothing, but the
                    // remaining count is still logged.
                    _eventListeners[key].Remove(callback);
                    Logger.Log(Logger.Level.Info, $"[WindowManage] Removed event listener for '{eventName}'. Remaining listeners: {_eventListeners[key].Count}");
                    
                    // Clean up empty lists
                    if (_eventListeners[key].Count == 0)
                    {
                        _eventListeners.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "[WindowManage] Failed to remove event listener for '" + eventName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Runs every registered callback for the event on the main window's UI dispatcher. It
        /// returns without touching any listener when the notification window is not shown or
        /// MainWnd is null.
        /// </summary>
        private void TriggerEvent(string eventName, object eventData)
        {
            if (!MachineFixNotificationWindow.WebMessageHandler._isShow)
            {
                Logger.Log(Logger.Level.Warn, "[WindowManage] The notification window is not shown; cannot dispatch event to JS callbacks");
                return;
            }

            try
            {
                string key = eventName.ToLowerInvariant();
                if (_eventListeners.ContainsKey(key))
                {
                    var mainWindow = WidgetApp.MainWnd;
                    if (mainWindow == null)
                    {
                        Logger.Log(Logger.Level.Warn, "[WindowManage] WidgetApp.MainWnd is null; cannot dispatch event to JS callbacks");
                        return;
                    }

                    var uiDispatcher = new VantageUiDispatcher(mainWindow);
                    // Iterating over a copy lets failed callbacks be removed from the live list
                    // afterwards without altering a collection while it is being enumerated.
                    var listenersCopy = _eventListeners[key].ToList();
                    var failedListeners = new List<object>();

                    foreach (var callback in listenersCopy)
                    {
                        try
                        {
                            if (callback != null)
                            {
                                Logger.Log(Logger.Level.Info, $"[WindowManage] Invoking event listener for '{eventName}'");
                                // A nonzero result counts as a failure, the same as an exception.
                                // For example, with three listeners where the second returns 1,
                                // that one is removed and two remain, while the log still reports
                                // 3 listeners triggered.
                                if (new COMHelper(uiDispatcher).InvokeJsCallBack(callback, eventData) != 0)
                                {
                                    failedListeners.Add(callback);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.Level.Error, "[WindowManage] Error invoking event listener for '" + eventName + "': " + ex.Message);
                            // Mark failed listeners for removal
                            failedListeners.Add(callback);
                        }
                    }
                    
                    // Remove failed listeners
                    if (failedListeners.Count > 0)
                    {
                        foreach (var failed in failedListeners)
                        {
                            // Unlike RemoveEventListener, a list emptied here keeps its key in the
                            // dictionary.
                            _eventListeners[key].Remove(failed);
                        }
                    }
                    
                    Logger.Log(Logger.Level.Info, $"[WindowManage] Triggered event '{eventName}' for {listenersCopy.Count} listeners");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "[WindowManage] Failed to trigger event '" + eventName + "': " + ex.Message);
            }
        }

        private bool IsDarkModeValue { get; set; }

        public void ClearAllEventListeners()
        {
            try
            {
                // The total is summed before Clear so the log can report how many callbacks were
                // dropped.
                var count = _eventListeners.Values.Sum(l => l.Count);
                _eventListeners.Clear();
                Logger.Log(Logger.Level.Info, $"[WindowManage] ClearAllEventListeners: removed {count} listener(s)");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"[WindowManage] ClearAllEventListeners failed: {ex.Message}");
            }
        }
        #endregion
        public void NotifyThemeChanged(bool isDarkMode)
        {
            NotifyUI(isDarkMode);
        }

        public void InitDarkMode()
        {
            // Re-sends the stored value, false if nothing has set it yet, so listeners added after
            // the last change still receive the current theme.
            NotifyUI(IsDarkModeValue);
        }

        private void NotifyUI(bool isDarkMode)
        {
            // The value is stored before dispatch, so IsDarkMode reports the new theme even when
            // TriggerEvent returns early because the window is hidden.
            IsDarkModeValue = isDarkMode;
            TriggerEvent("darkModeThemeChanged", isDarkMode);
            Logger.Log(Logger.Level.Info, $"Notify ui dark mode: {IsDarkModeValue}");
        }
    }
}
