/*
 * Exposes WebView2 cookie reading and deletion to script callers through COM, converting cookies
 * to a small JSON-friendly Cookie type. GetCookiesAsync answers through a script callback once the
 * dispatcher has run the lookup. DeleteCookies parses a JSON cookie, deletes it on the main
 * window's thread and answers with its return value.
 */
using GarneVel.Dependency;
using GarneVel.Utilities.COM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace GarneVel.InjectionObject.Components
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class CookieManager
    {
        /// <summary>
        /// With a non-empty url the lookup is queued on the UI dispatcher and the method returns at
        /// once. The callback later receives a JSON array of name, value, domain and path objects.
        /// A null or empty url, or a throw while queuing, sends null to the callback instead.
        /// </summary>
        public void GetCookiesAsync(string url, object callback)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    VantageUiDispatcher.RunAsync(async () =>
                    {
                        var cookies = await App.WebView2.CoreWebView2.CookieManager.GetCookiesAsync(url);
                        List<Cookie> resp = new List<Cookie>();
                        cookies.ForEach(c => resp.Add(new Cookie(c.Name, c.Value, c.Domain, c.Path)));
                        COMHelper.InvokeJsCallBack(callback, Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(resp));
                    }, DispatcherPriority.Normal);
                    return;
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("VantageAPI::GetCookies() exception: " + ex.Message);
            }
            COMHelper.InvokeJsCallBack(callback, new object[] { null });
        }

        /// <summary>
        /// Returns cookieStr unchanged on success, else null. Name and value must both be
        /// non-empty, yet only name and domain select what is deleted. Null input, unparsable JSON
        /// and the JSON literal null all end in the catch or the null return. Dispatcher.Invoke is
        /// synchronous, so the deletion call has been made before the method returns.
        /// </summary>
        public string DeleteCookies(string cookieStr)
        {
            try
            {
                Cookie cookieObj = JsonConvert.DeserializeObject<Cookie>(cookieStr);
                string name = cookieObj.Name;
                string value = cookieObj.Value;
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        App.WebView2.CoreWebView2.CookieManager.DeleteCookies(cookieObj.Name, cookieObj.Domain);
                    });
                    return cookieStr;
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("VantageAPI::DeleteCookies() exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Newtonsoft builds this through its only constructor, matching the parameter names to the
        /// lowercase JSON keys below. The same keys are written when the list is serialized for the
        /// callback.
        /// </summary>
        public class Cookie
        {
            public Cookie(string name, string value, string domain, string path)
            {
                this.Name = name;
                this.Value = value;
                this.Domain = domain;
                this.Path = path;
            }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("domain")]
            public string Domain { get; set; }

            [JsonProperty("path")]
            public string Path { get; set; }
        }
    }
}
