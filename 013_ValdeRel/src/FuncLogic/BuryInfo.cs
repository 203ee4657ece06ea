/*
 * Sends tracking data to the log server through BaiyingHttpclient. The caller fills a BuryInfo
 * instance, and BuryPost serializes the whole instance to /log-server/access and returns the
 * response body. The static StayTime posts any caller object to /log-server/stayTime and discards
 * the reply. Both methods log exceptions instead of throwing them.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.Env;
using ValdeRel.GlobalData;
using ValdeRel.Utils;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ValdeRel.FuncLogic
{
    public class BuryInfo
    {
        /// <summary>
        /// loadToken is stored for BuryPost, which passes it to BaiyingHttpclient as the second
        /// constructor argument.
        /// </summary>
        public BuryInfo(bool loadToken = true)
        {
            IsLoadToken = loadToken;
        }

        /// <summary>
        /// 页面名称
        /// </summary>
        public string pageName { get; set; }

        /// <summary>
        ///  模块名称
        /// </summary>
        public string moduleName { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// 资源id
        /// </summary>
        public string resourceId { get; set; }

        /// <summary>
        /// 事件名称
        /// </summary>
        public string eventName { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public string data { get; set; }

        /// <summary>
        /// 来源
        /// </summary>
        public string from { get; set; }

        /// <summary>
        /// 跳转页面
        /// </summary>
        public string source { get; set; }

        /// <summary>
        /// 来源页面
        /// </summary>
        public string referrer { get; set; }

        /// <summary>
        /// Left out of the JSON body, so only the lower-case tracking fields are sent.
        /// </summary>
        [JsonIgnore]
        public bool IsLoadToken { get; set; }

        /// <summary>
        /// Returns the response body whatever the HTTP status, because the status is not checked,
        /// and returns null only when serializing, sending or reading throws.
        /// </summary>
        public async Task<string> BuryPost()
        {
            string jsonStr =string.Empty;
            try
            {
                jsonStr = JsonConvert.SerializeObject(this);
                LogUtil.Logger.Info("Bury data error jsonStr:" + jsonStr);
                using (BaiyingHttpclient client = new BaiyingHttpclient(true, IsLoadToken))
                {
                    var url = GlobalSetting.GetConstUrl("/log-server/access", GlobalServer.ServerUrl);
                    var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                    var res = await client.PostAsync(url, content);
                    return await res.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Bury data error jsonStr:{jsonStr} ex:{ex}");
            }
            return null;
        }


        /// <summary>
        /// A null obj is logged and ignored before any request is made; otherwise loadToken plays
        /// the same role that IsLoadToken plays in BuryPost.
        /// </summary>
        public static async Task StayTime(object obj, bool loadToken=true)
        {
            if (obj == null)
            {
                LogUtil.Logger.Error("Bury StayTime data is empty ");
                return;
            }
            string jsonStr = string.Empty;
            try
            {
                jsonStr = JsonConvert.SerializeObject(obj);
                using (BaiyingHttpclient client = new BaiyingHttpclient(true, loadToken))
                {
                    var url = GlobalSetting.GetConstUrl("/log-server/stayTime", GlobalServer.ServerUrl);
                    var content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                    var res = await client.PostAsync(url, content);
                    // Awaiting the read inside the using block keeps the client alive until the
                    // whole response has arrived, though the body is then dropped.
                    await res.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Bury StayTime error ex:{ex}");
            }
        }
    }
}
