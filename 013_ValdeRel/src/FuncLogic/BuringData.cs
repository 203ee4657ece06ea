/*
 * Sends one tracking event to the log server's /log-server/access endpoint, built from fixed
 * client fields, the caller's values and the logged-in account id. BaiyingTrackEventAsync reads
 * the stored user agent, gets the payload from BaseTrackPoint, posts it as JSON and logs the
 * outcome. Every exception inside it is logged and swallowed, so callers never see a failure. The
 * class also serves as the deserialization target for the stored login info, from which only
 * accountId is read.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ValdeRel.ContractHandlers;
using ValdeRel.GlobalData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ValdeRel.Env;

namespace ValdeRel.FuncLogic
{
    class BuringData : BuringData.ILoginUserData
    {
        internal interface ILoginUserData
        {
            /// <summary>
            /// 账号id
            /// </summary>
            string accountId { get; }
        }

        public string accountId { get; set; }

        public async Task BaiyingTrackEventAsync(string eventName = "", string moduleName = "", string content = "" , Dictionary<string, object> additionalData = null)
        {
            try
            {
                var baiyingBaseUrl = GlobalSetting.GetConstUrl("/log-server/access", GlobalServer.ServerUrl);
                using (HttpClient httpClient = new HttpClient())
                {
                    // The UA setting holds a JSON-encoded string, so it is deserialized before
                    // use; a payload that is valid JSON but not a string makes the cast throw.
                    var ua = DataAccessContractHandler.ReadConfig("UA").Payload;
                    if (!string.IsNullOrEmpty(ua))
                    {
                        var userAgent = (string)JsonConvert.DeserializeObject(ua);
                        // TryAddWithoutValidation accepts user-agent text that the strict header
                        // parser would reject.
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
                    }

                    var json = BaseTrackPoint(eventName, moduleName, content, additionalData);
                    var data = new StringContent(json.ToJson(), Encoding.UTF8, "application/json");
                    var response = await httpClient.PostAsync(baiyingBaseUrl, data);
                    LogUtil.Logger.Info("baiying arg:" + json.ToJson().ToString());
                    // A 2xx status other than 200 logs only the second message, e.g. 204 passes
                    // this check, logs the response message below and passes
                    // EnsureSuccessStatusCode, while 500 logs both messages and then throws into
                    // the catch block.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogUtil.Logger.Error($"request error code : {response.StatusCode}");
                    }

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        LogUtil.Logger.Error($"response error code : {response.StatusCode}");
                    }
                    response.EnsureSuccessStatusCode();
                }

                // Reached only when the status is 2xx.
                LogUtil.Logger.Info("baiying bury data " + baiyingBaseUrl);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("baiying buring data error: " + ex.Message);
            }
        }

        /// <summary>
        /// 埋点基础
        /// </summary>
        private object BaseTrackPoint(
            string eventName = "",
            string moduleName = "",
            string content = "" , 
            Dictionary<string, object> additionalData = null)
        {
            // 扩张表达式
            IDictionary<string, object> d = new ExpandoObject();
            d.Add("channel", "PC客户端");
            d.Add("platform", "windows");
            d.Add("terminal", "PC");
            d.Add("moduleName", moduleName);
            d.Add("type", "event");
            d.Add("eventName", eventName);
            d.Add("content", content);
            // 登录信息
            var userInfoStr = DataAccessContractHandler.ReadConfig("loginInfo").Payload;
            // uid is present only when login info is stored, and an account id of null is sent as
            // a single space.
            if (!string.IsNullOrEmpty(userInfoStr))
            {
                // Only accountId is bound from the stored login info.
                var loginUserInfo = JsonConvert.DeserializeObject<BuringData>(userInfoStr);
                d.Add("uid", loginUserInfo.accountId == null
                    ? " "
                    : loginUserInfo.accountId);
            }

            if (additionalData != null)
            {
                foreach (var keyValuePair in additionalData)
                {
                    // Empty keys and keys already present, such as eventName or uid, are skipped,
                    // so caller data never overwrites the base fields, e.g. additionalData
                    // {"eventName":"x","page":"home"} adds only page.
                    if (!string.IsNullOrEmpty(keyValuePair.Key) && !d.ContainsKey(keyValuePair.Key))
                    {
                        d.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }
            return d;
        }
    }
}
