/*
 * Provides an HttpClient subclass tied to the server address from global settings. It can add a
 * User-Agent and a login token as default headers, and offers string-in, string-out GET and POST
 * helpers. The user agent is read from stored config once per process and kept in a static
 * property that later instances reuse. The token is read again from the stored login JSON by each
 * constructor call that asks for it. The helpers return the response body on a success status and
 * null otherwise, so callers must check for null.
 */
using Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.ContractHandlers;
using ValdeRel.GlobalData;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ValdeRel.Utils
{
    public class BaiyingHttpclient : HttpClient
    {
        /// <summary>
        /// Reads the env config entry on every access; nothing is cached.
        /// </summary>
        public static string Env
        {
            get =>
               DataAccessContractHandler.ReadConfig("env", null).Payload;
        }

        public BaiyingHttpclient(bool loadUA = true, bool loadToken = false)
        {
            #region test server
            string serverurl = GlobalSetting.EnvData.ServerUrl;

            #endregion
            // new Uri throws on a null or relative string, so construction fails when the global
            // server setting is missing or not absolute.
            BaseAddress = new Uri(serverurl);
            if (loadUA)
            {
                // Loaded only by the first instance created with loadUA. Once set, even to an
                // empty string, the value is never reloaded for the life of the process.
                if (userAgentData == null)
                {

                    userAgentData = GetUserAgent();
                   
                }
                // TryAddWithoutValidation accepts any text, so an unusual agent string is sent as
                // is instead of throwing.
                DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgentData);
                LogUtil.Logger.Info($"BaiyingWebclient useragent{userAgentData}");
            }

            if (loadToken)
            {
                // Any failure reading or parsing the login data is logged and swallowed, which
                // leaves the client without a token header.
                try
                {
                    string userLoginInfo = DataAccessContractHandler.ReadConfig("UserLoginData", null).Payload;
                    if (!string.IsNullOrEmpty(userLoginInfo))
                    {
                        JObject jsonData = JObject.Parse(userLoginInfo);
                        if (jsonData.ContainsKey("token"))
                        {
                            string token = (string)jsonData["token"];
                            // The token travels in a custom header literally named token, not in
                            // an Authorization header.
                            DefaultRequestHeaders.TryAddWithoutValidation("token", token);
                            LogUtil.Logger.Info($"BaiyingWebclient load token");
                        }
                        else
                        {
                            LogUtil.Logger.Warn($"BaiyingWebclient load token error,can't find token field in userLoginInfo");
                        }
                    }

                }
                catch(Exception ex)
                {
                    LogUtil.Logger.Error($"BaiyingWebclient load token error {ex}");
                }

            }

        }


        /// <summary>
        /// Accepts three stored shapes: a JSON string literal, a JSON object with a userAgent
        /// field, or plain text. Example: plain text such as Mozilla/5.0 fails both JSON parses and
        /// is returned unchanged by the last fallback.
        /// </summary>
        public string GetUserAgent()
        {
            string ua = string.Empty;
            string json = DataAccessContractHandler.ReadConfig("UA", null).Payload;
            if (string.IsNullOrEmpty(json))
            {
                LogUtil.Logger.Warn($"DataAccessContractHandler.ReadConfig useragent is empty");
                return string.Empty;
            }
            #region 以通用方法解析

            try
            {
                // For a JSON string literal this yields a value assignable to string. For a JSON
                // object the dynamic assignment throws, and the catch below moves on to the field
                // lookup.
                dynamic dyjson = JsonConvert.DeserializeObject(json);
                ua = dyjson;

            }
            catch (Exception exx)
            {
                LogUtil.Logger.Error($"GetuserAgent error message is {exx.Message},try get agent field");
            }
            #endregion

            #region 取固定属性
            if (string.IsNullOrEmpty(ua))
            {
                try
                {

                    JObject jsonDatas = JsonConvert.DeserializeObject<JObject>(json);

                    if (jsonDatas.ContainsKey("userAgent"))
                    {
                        ua = jsonDatas["userAgent"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"GetuserAgent get agent field error message is {ex.Message}");
                }

            }
            #endregion
            // Falls back to the raw config text, so the result is empty only when the stored value
            // is empty.
            if (string.IsNullOrEmpty(ua))
            {
                LogUtil.Logger.Warn($"GetuserAgent result is empty");
                return json;
            }

            return ua;
        }

        public static string userAgentData { get; private set; }

        #region post请求数据
        /// <summary>
        /// objData is serialized with default Json.NET settings. The concatenated absUrl is only
        /// logged, while the request resolves url against BaseAddress. Exceptions from PostAsync,
        /// such as network failures, are not caught and reach the caller.
        /// </summary>
        public async Task<string> PostDataAsync(string url, object objData)
        {
            string jsonRequest = JsonConvert.SerializeObject(objData);
            string baseAddr = BaseAddress?.ToString();
            string absUrl = baseAddr + url;
            LogUtil.Logger.Info($"BaiyingWebclient PostAsync url={absUrl}");
            LogUtil.Logger.Info($"BaiyingWebclient PostAsync data={jsonRequest}");
            StringContent postContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
           
            var response = await PostAsync(url, postContent);
            if (response.IsSuccessStatusCode)
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Response: " + responseBody);
                return responseBody;
            }
            else
            {
                LogUtil.Logger.Warn("POST request failed with status code: " + response.StatusCode.ToString());
                return null;
            }
        }
        #endregion


        #region post请求数据

        /// <summary>
        /// Follows the same flow as PostDataAsync but sends jsonRequest unchanged, so the caller
        /// owns the JSON text.
        /// </summary>
        public async Task<string> PostStringAsync(string url, string jsonRequest)
        {
            string baseAddr = BaseAddress?.ToString();
            string absUrl = baseAddr + url;
            LogUtil.Logger.Info($"BaiyingWebclient PostAsync url={absUrl}");
            LogUtil.Logger.Info($"BaiyingWebclient PostAsync data={jsonRequest}");
            StringContent postContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
            var response = await PostAsync(url, postContent);
            if (response.IsSuccessStatusCode)
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Response: " + responseBody);
                return responseBody;
            }
            else
            {
                LogUtil.Logger.Warn("POST request failed with status code: " + response.StatusCode.ToString());
                return null;
            }
        }
        #endregion


        #region get请求数据
        /// <summary>
        /// Returns the body on a 2xx status and null otherwise; exceptions from GetAsync propagate
        /// to the caller.
        /// </summary>
        public async Task<string> GetDataAsync(string url)
        {
            string baseAddr = BaseAddress?.ToString();
            string absUrl = baseAddr + url;
            LogUtil.Logger.Info($"BaiyingWebclient GetAsync url={absUrl}");
            var response = await GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Response: " + responseBody);
                return responseBody;
            }
            else
            {
                LogUtil.Logger.Warn("POST request failed with status code: " + response.StatusCode.ToString());
                return null;
            }
        }
        #endregion
    }
}
