/*
 * Drives a popup made of two WebView2 controls: a header and a content view. The callers pass COM
 * callback objects. Create hooks the content view's navigation and message events and injects a
 * close button into the header. Show, Hide, Close and Navigate run their work on the UI thread
 * through VantageUiDispatcher and then call the result callback with an empty string. Messages
 * posted by the pages and navigation progress go back out through the inherited DispatchEvent,
 * with navigation results serialized to JSON. Create dereferences CoreWebView2 on both controls,
 * so it must come after both have finished initializing.
 */
using GarneVel.Dependency;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GarneVel.InjectionObject.Components.Shared;
using GarneVel.Utilities.COM;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class WebviewPopup: EventListener
    {
        /// <summary>
        /// Raised only by InvokeJsFunction, on a thread-pool thread rather than the UI thread.
        /// </summary>
        public event EventHandler<string> WebviewFunctionCalled;
        public object NavigationStartingCallback= null;
        public object NavigationCompletedCallback = null;
        public object EventTriggeredCallback = null;
        private WebView2 webViewPopupHeader;
        private WebView2 webViewPopup;
        /// <summary>
        /// Each call wraps the given controls in a new instance; nothing is cached between calls.
        /// </summary>
        public static WebviewPopup CreateInstance(WebView2 webViewPopupHeader, WebView2 webViewPopup)
        {
            return new WebviewPopup(webViewPopupHeader, webViewPopup);
        }

        private WebviewPopup(WebView2 webViewPopupHeader, WebView2 webViewPopup)
        {
            this.webViewPopupHeader = webViewPopupHeader;
            this.webViewPopup = webViewPopup;
        }

        /// <summary>
        /// Each call adds another set of handlers, so after two calls every navigation and message
        /// is dispatched twice.
        /// </summary>
        public void Create(string boderDom, object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopup.CoreWebView2.NavigationStarting += (s, e) => WebView_NavigationStarting(s, e);
                this.webViewPopup.CoreWebView2.NavigationCompleted += (s, e) => WebView_NavigationCompleted(s, e);
                this.webViewPopup.CoreWebView2.WebMessageReceived += (s,e)=> WebViewPopup_WebMessageReceived(s,e);
                this.webViewPopupHeader.CoreWebView2.WebMessageReceived += (s, e) => WebViewPopupHeader_WebMessageReceived(s, e);
                // The script adds a close button to the header page and hides the body's overflow.
                // Clicking the button, or pressing Enter (keyCode 13) on it, posts 'btnClose',
                // which WebViewPopupHeader_WebMessageReceived turns into an EventTriggered event.
                // The keypress handler cancels the default action of every key, not only Enter.
                string result = "const div = document.createElement('div'); " +
                                "div.innerHTML = \"" +
                                "<div>" +
                                        "<style>" +
                                            ".close{ color: rgb(102, 116, 129); float: right; margin-top: -8px; font-size: 32px; }" +
                                            ".close:hover, .close:focus { color: rgb(74, 128, 253); text-decoration: none; cursor: pointer; }" +
                                            "}" +
                                        "</style>" +
                                "</div>" +
                                "<div id='btnClose' role='button' tabindex='0' aria-label='close' style='position: absolute; right: 1px; top: 1px; height: 20px; padding: 9px 16px; background-color: white;'>" +
                                    "<span class='close' id='txtClose' aria-hidden='true'>&times;</span>" +
                                "</div>" +
                            "</div>\"; " +
                            "document.body.appendChild(div); " +
                            "document.querySelector('body').style.overflow='hidden'; " +
                            "document.getElementById('btnClose').onclick = function() {window.chrome.webview.postMessage('btnClose');}; " +
                            "document.getElementById('btnClose').onkeypress = function(event) { " +
                                "event.preventDefault(); " +
                                "if(event.keyCode === 13) window.chrome.webview.postMessage('btnClose');" +
                            "}";
                // The script is not awaited, so the result callback below can run before the
                // button exists.
                this.webViewPopupHeader.CoreWebView2.ExecuteScriptAsync(result);

                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        public void Show(object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopupHeader.Visibility = Visibility.Visible;
                this.webViewPopupHeader.Visibility = Visibility.Collapsed;
                this.webViewPopupHeader.Visibility = Visibility.Visible;
                this.webViewPopup.Visibility = Visibility.Visible;
                this.webViewPopup.Visibility = Visibility.Collapsed;
                this.webViewPopup.Visibility = Visibility.Visible;

                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        public void Hide(object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopupHeader.Visibility = Visibility.Collapsed;
                this.webViewPopup.Visibility = Visibility.Collapsed;

                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        /// <summary>
        /// Has the same effect as Hide: the controls are only collapsed, and every subscribed
        /// handler stays attached.
        /// </summary>
        public void Close(object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopupHeader.Visibility = Visibility.Collapsed;
                this.webViewPopup.Visibility = Visibility.Collapsed;

                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        /// <summary>
        /// Lets the COM caller push its own event through the same DispatchEvent path the popup
        /// uses, and always returns an empty string.
        /// </summary>
        public string RaiseEvent(string eventName, string eventArgString)
        {
            DispatchEvent(eventName, eventArgString);
            return string.Empty;
        }

        /// <summary>
        /// Builds a call expression by JSON-serializing each argument: "f" with 1 and "a" gives
        /// f(1, "a"); and no parameters gives f();. The result is the JSON-encoded value that
        /// WebView2 returns for the script.
        /// </summary>
        public async Task<string> ExecuteScriptFunctionAsync(WebView2 webView2, string functionName, params object[] parameters)
        {
            string script = functionName + "(";
            for (int i = 0; i < parameters.Length; i++)
            {
                script += JsonConvert.SerializeObject(parameters[i]);
                if (i < parameters.Length - 1)
                {
                    script += ", ";
                }
            }
            script += ");";
            string result =  await webView2.ExecuteScriptAsync(script);
            return result;
        }

        private async Task HandleKeyPressInWebView()
        {
            try
            {
                // Tab (keyCode 9) handling inside the content page. Tabbing from emailUserNextBtn
                // scrolls the register container to its bottom, and tabbing from toLogin scrolls
                // it back to the top. Tabbing from the footer legal link cancels the Tab and posts
                // 'tabClose', so focus can move back to the header.
                string scriptCode = @"
                    window.addEventListener(""keydown"", event => {
                        if (event.keyCode === 9 && document.activeElement.id === ""emailUserNextBtn"") {
                            const dom = document.getElementsByClassName(""contentWrap registerClass registerClass1"")[0];
                            if (dom)
                            {
                                dom.scrollTop = dom.scrollHeight - dom.clientHeight;
                            }
                        } else if (event.keyCode === 9 && document.activeElement.id === ""toLogin"") {
                            const dom = document.getElementsByClassName(""contentWrap registerClass registerClass1"")[0];
                            if (dom)
                            {
                                dom.scrollTop = 0;
                            }
                        } else if (event.keyCode === 9 && document.activeElement.id === ""loginFooterEvritraLegal"") {
                            window.chrome.webview.postMessage('tabClose');
                            event.preventDefault();
                        }
                    });
                ";
                // Passing the script as an argument to eval makes ExecuteScriptFunctionAsync
                // serialize it as a JSON string literal. That escapes its quotes and newlines
                // before the page evaluates it.
                await ExecuteScriptFunctionAsync(webViewPopup, "eval", scriptCode);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the navigation that triggered this has already been
                // reported.
                LogUtil.Logger.Error(ex.Message);
            }
        }

        private void WebViewPopup_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var content = e.TryGetWebMessageAsString();
            // The check uses Contains rather than equality, so any message that includes the text
            // also matches.
            if (!string.IsNullOrEmpty(content) && content.Contains("tabClose"))
            {
                // Moving focus to the header completes the Tab cycle that the content page
                // cancelled.
                webViewPopupHeader.Focus();
            }
        }

        private void WebViewPopupHeader_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var content = e.TryGetWebMessageAsString();
            if (!string.IsNullOrEmpty(content) && content.Contains("btnClose"))
            {
                // Reported as a click on btnClose, the same event shape the page's own elements
                // would use.
                string args = "{\"id\":\"btnClose\",\"event\":\"click\"}";
                DispatchEvent("EventTriggered", args);
            }
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigations to about:blank, in any letter case, raise no NavigationStarting event.
            if (!e.Uri.Equals("about:blank", StringComparison.CurrentCultureIgnoreCase))
            {
                DispatchEvent("NavigationStarting", e.Uri);
                ShowLoadingIcon();
            }
        }
        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // ExecuteScriptAsync returns the HTML as a JSON string literal, and
                // Deserialize<string> unwraps it to raw markup. A JSON null result becomes a C#
                // null.
                string result = System.Text.Json.JsonSerializer.Deserialize<string>(await this.webViewPopup.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML"));
                // Empty documents are dropped silently, with no navigationCompleted event; failed
                // navigations still report one with isSuccess false.
                if ((result == null) || !e.IsSuccess)
                {
                    if (!e.IsSuccess)
                    {
                        var failedValue = new { isSuccess = e.IsSuccess,
                                                status = e.HttpStatusCode,
                                                content = result};
                        DispatchEvent("navigationCompleted", JsonConvert.SerializeObject(failedValue));
                        HideLoadingIcon();
                    }
                    return;
                }

                // A successful load serializes to something like
                // {"isSuccess":true,"status":200,"content":"<html>...</html>"}.
                var value = new { isSuccess = e.IsSuccess,
                                  status = e.HttpStatusCode,
                                  content = result};
                string serializedValue = JsonConvert.SerializeObject(value);
                DispatchEvent("navigationCompleted", serializedValue);

                // The Tab handler is injected only after a successful, non-null load, and only
                // after listeners have been told the navigation completed.
                await HandleKeyPressInWebView();
                HideLoadingIcon();
            }
            catch (Exception ex)
            {
                // If an exception occurs, the navigationCompleted event still fires, but content
                // carries the exception message instead of the HTML.
                var value = new
                {
                    isSuccess = e.IsSuccess,
                    status = e.HttpStatusCode,
                    content = ex.Message
                };
                string serializedValue = JsonConvert.SerializeObject(value);

                DispatchEvent("navigationCompleted", serializedValue);

                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Passes keyboard focus to the content view only when the focus event came from an element
        /// named "webview".
        /// </summary>
        private void HostPage_GotFocus(object sender, RoutedEventArgs e)
        {
            if (((e.OriginalSource as FrameworkElement)?.Name == "webview"))
            {
                Keyboard.Focus(webViewPopup);
            }
        }

        private static void ShowLoadingIcon()
        {
        }

        private static void HideLoadingIcon()
        {
        }

        /// <summary>
        /// Detaches handlers by method group, so it removes only subscriptions made with these same
        /// methods.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            this.webViewPopup.CoreWebView2.NavigationStarting -= WebView_NavigationStarting;
            this.webViewPopup.CoreWebView2.NavigationCompleted -= WebView_NavigationCompleted;
            this.webViewPopup.GotFocus -= HostPage_GotFocus;
        }

        /// <summary>
        /// Starts the navigation without waiting for it to finish. Progress arrives later as
        /// NavigationStarting and navigationCompleted events.
        /// </summary>
        public void Navigate(string url, object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopup.CoreWebView2.Navigate(url);
                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        public void SetFocus(string id, object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                this.webViewPopup?.Focus();
                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        public void ChangeVisibility(string id, bool show, object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        public void ChangeDisplay(string id, string display, object resultCallback)
        {
            VantageUiDispatcher.Run(() =>
            {
                COMHelper.InvokeJsCallBack(resultCallback, string.Empty);
            });
        }

        /// <summary>
        /// Replaces backticks with double quotes to form JSON: funcName f and args x give
        /// {"function":"f","args":"x"}.
        /// </summary>
        private async Task<string> InvokeJsFunction(string funcName, string args)
        {
            return await Task.Run(() =>
            {
                WebviewFunctionCalled?.Invoke(this, ("{`function`:`" + funcName + "`,`args`:`" + args + "`}").Replace('`', '\"'));
                return string.Empty;
            });
        }
    }
}
