/*
 * Downloads a remote file to a local path by three routes and reports the outcome through
 * DownResultEvent as true or false. One route starts an asynchronous WebClient GET with optional
 * progress reporting. One posts a JSON object's top-level properties as form fields and writes the
 * response bytes. One posts raw JSON with a token header on a pool thread and streams the response
 * to disk. Failures in any route are logged and reported as false instead of being thrown to the
 * caller.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.ContractHandlers;
using ValdeRel.GlobalData;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ValdeRel.FuncLogic
{
    public class BaiyingUtilities
    {
        /// <summary>
        /// Subscribers get true for a finished download and false for a failure; it may be raised
        /// from a WebClient completion callback or from a pool-thread task rather than from the
        /// calling code.
        /// </summary>
        public Action<bool> DownResultEvent;



        /// <summary>
        /// Returns as soon as the transfer has started, and the result arrives later through
        /// Client_DownloadFileCompleted; only errors thrown while starting it, such as a malformed
        /// URL rejected by new Uri, reach the catch block.
        /// </summary>
        public void DownLoadFile(string downUrl, string downLocalPath, Action<long, long> progressCallback = null)
        {
            try
            {
                LogUtil.Logger.Info($"Begin.");
                var wc = new WebClient();

                // 添加进度更新事件
                wc.DownloadProgressChanged += (sender, e) =>
                {
                    // progressCallback receives the bytes received so far and the total expected,
                    // and the total is -1 when the server sends no length.
                    progressCallback?.Invoke(e.BytesReceived, e.TotalBytesToReceive);
                };

                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(Client_DownloadFileCompleted);
                wc.DownloadFileAsync(new Uri(downUrl),
                                     downLocalPath);
                GC.KeepAlive(wc);
                LogUtil.Logger.Info($"End.");

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"DownLoadFile Exception occurred,msg is :{ex.Message}");
                DownResultEvent?.Invoke(false);
            }
        }

        /// <summary>
        /// Blocks until the whole response body is in memory, then writes it to downLocalPath in
        /// one call, replacing any existing file.
        /// </summary>
        public void DownLoadFileBak(string downUrl, string token, string reqData, string downLocalPath)
        {
            try
            {
                LogUtil.Logger.Info($"Begin.");
                var wc = new WebClient();
                wc.Headers.Add("token", token);
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(Client_DownloadFileCompleted);

                // reqData must be a JSON object, and each top-level property becomes one form
                // field, e.g. {"id":5,"name":"a"} gives id=5 and name=a; a JSON array or invalid
                // text throws and is reported as false.
                var requestData = ConvertJsonToNameValueCollection(reqData);
                // UploadValues sends the fields form-url-encoded in the POST body along with the
                // token header.
                var responseData = wc.UploadValues(downUrl, "POST", requestData);

                File.WriteAllBytes(downLocalPath, responseData);
                LogUtil.Logger.Info($"End.");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception occurred,msg is :{ex.Message}");
                DownResultEvent?.Invoke(false);
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">下载文件地址</param>
        /// <param name="token">登录凭证</param>
        /// <param name="reqData">请求内容json</param>
        /// <param name="downLocalPath">本地存储位置</param>
        /// <returns></returns>
        public async Task DownLoadFile(string url, string token, string reqData, string downLocalPath)
        {
            // All blocking network and file work runs on a pool thread, and the returned Task
            // completes only after DownResultEvent has been raised with either result.
            await Task.Run(() =>
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // The credential goes in a custom header named token rather than in
                    // Authorization.
                    req.Headers.Add("token", token);

                    #region 提交请求数据

                    using (var reqStream = req.GetRequestStream())
                    {
                        using (StreamWriter sw = new StreamWriter(reqStream, Encoding.GetEncoding("utf-8")))
                        {
                            try
                            {
                                sw.Write(reqData);
                            }
                            catch (Exception)
                            { }
                            finally
                            {
                                // Pushes the buffered JSON text into the request body before the
                                // streams are closed.
                                sw.Flush();
                                sw.Close();
                                sw.Dispose();
                            }
                        }
                    }

                    #endregion

                    #region 读取返回数据并写到指定到文件中

                    // GetResponse throws on non-success status codes; the catch below then logs
                    // it and raises DownResultEvent with false.
                    using (Stream s = req.GetResponse().GetResponseStream())
                    {
                        // FileMode.Create replaces an existing file at downLocalPath, and a
                        // failure part-way through leaves the bytes written so far.
                        using (FileStream fs = new FileStream(downLocalPath, FileMode.Create))
                        {
                            // Copies in 4 KB chunks until Read returns 0 at end of stream, e.g. a
                            // 10,000-byte body takes reads of 4096, 4096 and 1808 bytes, though
                            // any read may return fewer.
                            byte[] bytes = new byte[4096];
                            int osize;
                            while ((osize = s.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                fs.Write(bytes, 0, osize);
                            }
                        }

                        // Raised only after the file stream has been closed, so handlers can open
                        // the file at once.
                        DownResultEvent?.Invoke(true);
                    }

                    #endregion
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"DownLoadFile Exception occurred,msg is :{ex.Message}");
                    DownResultEvent?.Invoke(false);
                }
            });
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Reports false when e.Error is set or the download was cancelled.
            DownResultEvent?.Invoke(e.Error == null && !e.Cancelled);
        }

        private System.Collections.Specialized.NameValueCollection ConvertJsonToNameValueCollection(
            string jsonString)
        {
            var nvc = new System.Collections.Specialized.NameValueCollection();
            var jsonObject = JObject.Parse(jsonString);
            foreach (var property in jsonObject.Properties())
            {
                // JToken.ToString gives a string value without quotes but turns a nested object or
                // array into its indented JSON text, not into separate fields.
                nvc.Add(property.Name, property.Value.ToString());
            }
            return nvc;
        }
    }
}
