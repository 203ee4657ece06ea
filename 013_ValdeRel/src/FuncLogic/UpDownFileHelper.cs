/*
 * Moves files between the local disk and cloud object storage, and reports progress to listeners
 * through custom events keyed by the caller's uuid. For an upload, it first fetches temporary
 * credentials from the environment's server and builds an OSS client from them. It then puts the
 * whole file while the SDK progress callback feeds TmpUpPercentage, whose setter fires the events.
 * For a download, objectName is treated as a URL: its last segment is escaped and fetched with
 * WebClient, whose progress and completion handlers feed TmpPercentage and a final event.
 * UpDownFile must run first, since it fills the fields that every other method reads.
 */
using System;
using System.IO;
using System.Net;
using System.Timers;
using System.Threading;
using System.ComponentModel;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.GlobalData;
using ValdeRel.Utils;

namespace ValdeRel.FuncLogic
{
    public class UpDownFileHelper
    {
        // Http 的 url 地址
        private string httpUrl = string.Empty;
        // 阿里云双向的上传下载的 BUCKET
        private string bucket = string.Empty;
        // 阿里云OSS 上传下载的 节点地址
        private string endpoint = "https://oss-cn-beijing.aliyuncs.com";
        // STS 的 Key Id
        private string keyid = string.Empty;
        // STS 的 Key Secret
        private string scret = string.Empty;
        // STS Tokne
        private string tokenstr = string.Empty;
        // Local File name
        private string localFilename = string.Empty;
        // Object name
        private string objectName = string.Empty;
        // Object key prefix
        private string keyPrefix = string.Empty;
        // uuid
        private string uuidStr = string.Empty;
        // Session Id
        private string sessionIdStr = string.Empty;

        // Aliyun Oss Client
        private Aliyun.OSS.OssClient client;

        // 是否另存为
        private bool ifSaveAs = false;
        // 文件下载进度值
        private int tmpPercentage = 0;
        /// <summary>
        /// Download progress. The setter fires an event named by uuidStr with { uniqueId, percent }
        /// only when the value is non-zero, differs from the stored one and the transfer is not a
        /// save-as, then always stores it. For example, going from 37 to 42 fires once, while
        /// setting 42 again or setting 0 fires nothing.
        /// </summary>
        public int TmpPercentage
        {
            get { return tmpPercentage; }
            set
            {
                if(value != 0 && value != tmpPercentage && !ifSaveAs)
                {
                    int errCode = EventHelper.FireCustomEvent(new Event
                    {
                        Name = uuidStr,
                        EventArgs = SerializeUtil.ToJson(new { uniqueId = uuidStr, percent = value })
                    });
                    LogUtil.Logger.Info($"Notified downloading ({uuidStr}) percent number {value},errCode is {errCode}");
                }
                tmpPercentage = value;
            }
        }

        // 上传文件的下载地址
        public string UploadFileUrl = string.Empty;
        // 上传文件进度值
        private int tmpUpPercentage = 0;
        /// <summary>
        /// Upload progress. The setter fires { uniqueId, percent, url, SessionId } for non-zero
        /// changed values except 100. A value of 100 is stored silently, so PutObjectProgress can
        /// send the completion event itself once UploadFileUrl is known. A failure sets -1, which
        /// passes the filter and fires unless -1 is already stored.
        /// </summary>
        public int TmpUpPercentage
        {
            get { return tmpUpPercentage; }
            set
            {
                if(value != 0 && value != tmpUpPercentage && value != 100)
                {
                    int errCode = EventHelper.FireCustomEvent(new Event
                    {
                        Name = uuidStr,
                        EventArgs = SerializeUtil.ToJson(new { uniqueId = uuidStr, percent = value, url = UploadFileUrl,SessionId = sessionIdStr })
                    });
                    LogUtil.Logger.Info($"Notified uploading ({uuidStr}) percent number {value},errCode is {errCode}");
                }
                tmpUpPercentage = value;
            }
        }

        /// <summary>
        /// Copies the arguments into the shared fields. It then either starts a WebClient download
        /// of objName and returns at once, or fetches credentials, builds the OSS client and
        /// uploads localName. For downloads objName is a full URL; for uploads it is an object key
        /// placed after keyPrefix.
        /// </summary>
        public void UpDownFile(string envName,string reqToken, string localName, string objName, string uuid,string sessionid, bool ifdown = false)
        {
            #region 赋值
            localFilename = localName;
            tokenstr = reqToken;
            objectName = objName;
            uuidStr = uuid;
            sessionIdStr = sessionid;
            #endregion

            if (ifdown)
            {
                DownLoadFile(false);
                return;
            }

            // 初始化参数
            InitParameters(envName,reqToken);
            // 创建 OSS 客户端
            client = new OssClient(endpoint, keyid, scret, tokenstr);
            GC.KeepAlive(client);
            if (ifdown)
            {
                // 下载文件
                GetObjectProgress();
            }
            else
            {
                // 上传文件
                PutObjectProgress();
            }
        }

        /// <summary>
        /// 初始化变量
        /// 1. 请求URL地址
        /// 2. 请求Token	
        /// </summary>
        /// <param name="envName">环境名称</param>
        /// <param name="reqToken">请求Token</param>
        public async void InitParameters(string envName,string reqToken)
        {
            try
            {
                // Looks up the named environment for the public base URL and the bucket. Any
                // failure here or in GetMsg is only logged, and the credential fields keep their
                // previous values.
                Env.GlobalEnv globalEnv = GlobalData.GlobalSetting.GetAssignEnvData(envName);
                httpUrl = globalEnv.AliYunUrl;
                bucket = globalEnv.Bucket;
                string url = globalEnv.ServerUrl + "/attachment-server/getSts";
                await GetMsg(url, reqToken);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred, msg is :" + ex.Message);
            }
        }

        /// <summary>
        /// 从服务器获取Token
        /// </summary>
        /// <param name="urlStr">url地址</param>
        /// <param name="reqToken">Token</param>
        public async System.Threading.Tasks.Task GetMsg(string urlStr, string reqToken)
        {
            // Sends a GET with the caller's token in a "token" header and expects a JSON body
            // whose data object carries accessKeyId, accessKeySecret and securityToken. These
            // overwrite keyid, scret and tokenstr, which the OSS client is then built from.
            System.Net.HttpWebRequest webreq = (System.Net.HttpWebRequest)HttpWebRequest.Create(urlStr);
            webreq.Method = "GET";
            webreq.Headers.Add("token", reqToken);

            // Only WebException is caught here. A malformed body or a missing data field throws
            // past this method into the handler in InitParameters.
            try
            {
                System.Net.HttpWebResponse webres = (System.Net.HttpWebResponse)webreq.GetResponse();
                using (System.IO.StreamReader sr = new StreamReader(webres.GetResponseStream()))
                {
                    string context = sr.ReadToEnd();
                    JObject obj = (JObject)Newtonsoft.Json.Linq.JObject.Parse(context);
                    keyid = obj["data"]["accessKeyId"].ToString();
                    scret = obj["data"]["accessKeySecret"].ToString();
                    tokenstr = obj["data"]["securityToken"].ToString();
                    // keyPrefix is optional; when it is absent the field keeps its previous value,
                    // which starts empty.
                    if (obj["data"]["keyPrefix"] != null)
                    {
                        keyPrefix = obj["data"]["keyPrefix"].ToString();
                    }
                }
                webres.Close();
            }
            catch (WebException wex)
            {
                LogUtil.Logger.Error("Exception occurred, msg is :" + wex.Message);
            }
        }

        #region 异步分段上传阿里云文件
        /// <summary>
        /// 异步分段上传阿里云文件
        /// </summary>
        public void PutObjectProgress()
        {
            // Set by either catch block so that the finally block can report the failure as
            // percent -1 through TmpUpPercentage.
            bool ifSendErr = false;
            try
            {
                LogUtil.Logger.Info("Begin");
                // 读取本地文件到字节流
                byte[] bytes = File.ReadAllBytes(localFilename);
                LogUtil.Logger.Info($"Has readed the local file to bytes.");
                // The whole file is read into memory and wrapped in a stream, and the object key
                // is keyPrefix followed by objectName.
                using (var content = new MemoryStream(bytes))
                {
                    // 根据文件名生成PutObjectRequest
                    PutObjectRequest putObjectReq = new PutObjectRequest(bucket, keyPrefix + objectName, content);
                    // 获取上传进度
                    putObjectReq.StreamTransferProgress += StreamUpProgressCallback;
                    // 提交上传请求
                    client.PutObject(putObjectReq);
                    // Public URL of the uploaded object. For example, base "H", prefix "p/" and
                    // name "a.txt" give "H/p/a.txt".
                    UploadFileUrl = httpUrl + "/" + keyPrefix + objectName;
                    LogUtil.Logger.Info($"The file {objectName} has uploaded,upload file url is {UploadFileUrl}");
                    // An empty file produces no progress callbacks, so 100 is stored directly; the
                    // setter stays silent for 100, and the event below carries that value. For
                    // other files, the percent sent is whatever the last progress callback stored.
                    if (bytes.Length == 0)
                    {
                        TmpUpPercentage = 100;
                    }

                    // 触发事件通知上传完成
                    EventHelper.FireCustomEvent(new Event
                    {
                        Name = uuidStr,
                        EventArgs = SerializeUtil.ToJson(new { uniqueId = uuidStr, percent = tmpUpPercentage, url = UploadFileUrl, SessionId = sessionIdStr })
                    });
                    LogUtil.Logger.Info($"Has notified the completion,uuid is {uuidStr}");
                }
            }
            catch (OssException ex)
            {
                ifSendErr = true;
                LogUtil.Logger.Error("Failed with error code: " + ex.ErrorCode + "; Error info: " + ex.Message + ". \nRequestID: " + ex.RequestId + "\tHostID: " + ex.HostId);
            }
            catch (Exception ex)
            {
                ifSendErr = true;
                LogUtil.Logger.Error("Failed with error info: " + ex.Message);
            }
            finally
            {
                if (ifSendErr)
                {
                    // 上传文件失败，需通知（-1）
                    TmpUpPercentage = -1;
                }
            }
        }

        /// <summary>
        /// Reports the current upload percent and URL under the fixed event name UpDownNotifyEvent
        /// rather than under the uuid.
        /// </summary>
        private void TimerForUp_Elapsed(object sender, ElapsedEventArgs e)
        {
            int errCode = EventHelper.FireCustomEvent(new Event
            {
                Name = "UpDownNotifyEvent",
                EventArgs = SerializeUtil.ToJson(new { uniqueId = uuidStr, percent = tmpUpPercentage, url = UploadFileUrl })
            });
            LogUtil.Logger.Info($"Upload percentage is {tmpUpPercentage}");
        }

        private void StreamUpProgressCallback(object sender, StreamTransferProgressArgs args)
        {
            // Skips repeated percentages so that the setter runs only on real changes.
            if (args.PercentDone == this.TmpUpPercentage) { return; }
            this.TmpUpPercentage = args.PercentDone;
        }

        #endregion

        #region 异步传输的方式上传阿里云文件
        // 进度的信号指示
        AutoResetEvent _event = new AutoResetEvent(false);
        /// <summary>
        /// Uploads the file as a stream with fixed user metadata, using the SDK's Begin/End
        /// pattern. It then blocks the calling thread on _event until PutObjectCallback signals it,
        /// which keeps the file stream open for the whole transfer. The key here is objectName
        /// alone, without keyPrefix, and errors go to the console rather than the log.
        /// </summary>
        public void AsyncPutObject()
        {
            try
            {
                // 以文件流的方式上传文件
                using (var fs = File.Open(localFilename, FileMode.Open))
                {
                    var metadata = new ObjectMetadata();

                    metadata.UserMetadata.Add("mykey1", "myval1");
                    metadata.UserMetadata.Add("mykey2", "myval2");
                    metadata.CacheControl = "No-Cache";
                    metadata.ContentType = "text/txt";

                    String callbackStr = "Notice user: put object finish";

                    // 异步上传文件
                    client.BeginPutObject(bucket, objectName, fs, metadata, PutObjectCallback, callbackStr.ToCharArray());

                    // 等待上传任务结束
                    _event.WaitOne();
                }
            }
            catch (OssException ex)
            {
                Console.WriteLine("Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}", ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed with error info: {0}", ex.Message);
            }
        }

        /// <summary>
        /// 上传回调
        /// </summary>
        /// <param name="ar"></param>
        private void PutObjectCallback(IAsyncResult ar)
        {
            // EndPutObject rethrows any upload error. The finally block sets _event in every case,
            // so AsyncPutObject does not stay blocked once this callback has run.
            try
            {
                client.EndPutObject(ar);
                Console.WriteLine(ar.AsyncState as string);
                Console.WriteLine("Put object Async succeeded");
                LogUtil.Logger.Info($"Has notified the completion,uuid is {uuidStr}");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // 指示异步任务结束
                _event.Set();
            }
        }
        #endregion


        #region 异步分段下载阿里云文件
        /// <summary>
        /// 异步分段下载阿里云文件
        /// </summary>
        public void GetObjectProgress()
        {
            try
            {
                // Downloads bucket/objectName through the OSS client, reports progress through
                // StreamDownProgressCallback and overwrites localFilename; errors are only logged.
                var getObjectRequest = new GetObjectRequest(bucket, objectName);
                // 下载进度
                getObjectRequest.StreamTransferProgress += StreamDownProgressCallback;
                // 提取下载信息
                using (var requestStream = client.GetObject(getObjectRequest).Content)
                {
                    // 读取下载流
                    using (var fs = File.Open(localFilename, FileMode.Create))
                    {
                        // Copies in 1 MiB chunks until Read returns 0. That last pass writes zero
                        // bytes, which leaves the file unchanged.
                        int length = 1024 * 1024;
                        var buf = new byte[length];
                        do
                        {
                            length = requestStream.Read(buf, 0, buf.Length);
                            fs.Write(buf, 0, length);

                        } while (length != 0);
                    }
                }
                LogUtil.Logger.Info("Get object:" + objectName + " succeeded");
            }
            catch (OssException ex)
            {
                LogUtil.Logger.Error("Failed with error code: " + ex.ErrorCode + "; Error info: " + ex.Message + ". \nRequestID:" + ex.RequestId + "\tHostID:" + ex.HostId);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed with error info: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends every SDK callback without filtering, with the percent as a string inside a
        /// Response payload under the shared UpDownNotifyEvent name.
        /// </summary>
        private void StreamDownProgressCallback(object sender, StreamTransferProgressArgs args)
        {
            // 上传、下载进度触发事件（通知进度号）
            EventHelper.FireCustomEvent(new Event
            {
                Name = "UpDownNotifyEvent".ToString(),
                EventArgs = (new Evritra.VantageService.Utilities.Contract.Response { Payload = args.PercentDone.ToString() }).ToJson()
            });
            LogUtil.Logger.Info($"UpDown percentage is {args.PercentDone}");
        }
        #endregion

        #region 异步传输的方式下载阿里云文件


        /// <summary>
        /// Starts an asynchronous HTTP download of objectName to localFilename and returns before
        /// it finishes; progress and completion arrive through the two handlers. The token header
        /// is added only when a token was passed, and isToSaveAs silences the progress and
        /// completion events.
        /// </summary>
        private void DownLoadFile(bool isToSaveAs = false)
        {
            try
            {
                LogUtil.Logger.Info($"Begin. Parameter isToSaveAs is {isToSaveAs}");
                this.ifSaveAs = isToSaveAs;
                WebClient client = new WebClient();
                if (!string.IsNullOrEmpty(tokenstr))
                {
                    client.Headers.Add("Token", tokenstr);
                }
                client.DownloadProgressChanged += Client_DownloadProgressChanged;
                client.DownloadFileCompleted += Client_DownloadFileCompleted;

                AddinEnvironment.RequestKeepAlive();

                // Splits the URL at its last "/": for example, "x/dir/a b.zip" gives subUrl
                // "x/dir" and endUrl "a b.zip". A name with no "/" makes Substring throw, which
                // the outer catch logs, so no download starts.
                int lastIndex = this.objectName.LastIndexOf("/");
                string subUrl = this.objectName.Substring(0, lastIndex);
                string endUrl = this.objectName.Substring(lastIndex + 1, this.objectName.Length - lastIndex - 1);
                int startIndex = endUrl.IndexOf("?");
                string preStr = string.Empty;
                // When a "?" follows the start of the last segment, the part before it is escaped
                // unless it already contains "%", which is taken to mean it is already encoded.
                if (startIndex > 0)
                {
                    preStr = endUrl.Substring(0, startIndex);
                    if (!preStr.Contains("%"))
                    {
                        preStr = Uri.EscapeDataString(preStr);
                    }
                    string lastStr = endUrl.Substring(startIndex + 1, endUrl.Length - startIndex - 1);
                    ConvertHelper.ConvertToUrlEncode(lastStr);
                }
                else
                {
                    // Without a query, the whole last segment is escaped under the same "%" rule,
                    // so "a b.zip" becomes "a%20b.zip".
                    if (!endUrl.Contains("%"))
                    {
                        endUrl = Uri.EscapeDataString(endUrl);
                    }
                }

                string newStrUrl = subUrl + "/" + endUrl;

                LogUtil.Logger.Info("DownLoadFile url is " + newStrUrl + ",saveName is " + localFilename);

                // An unparsable URL throws here, before the download starts, and is logged by the
                // catch.
                Uri uri = new Uri(newStrUrl);
                client.DownloadFileAsync(uri, localFilename);

                GC.KeepAlive(client);

                LogUtil.Logger.Info("End.");
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("Exception occurred,msg is :" + ex.Message);
            }
        }

        /// <summary>
        /// Sends the stored download percent as a string under the uuid event name, and logs any
        /// non-zero error code from FireCustomEvent.
        /// </summary>
        private void TimerForDowload_Elapsed(object sender, ElapsedEventArgs e)
        {
            int errCode = EventHelper.FireCustomEvent(new Event
            {
                Name = uuidStr,
                EventArgs = SerializeUtil.ToJson(new { Percent = tmpPercentage.ToString() })
            });
            if (errCode != 0)
            {
                LogUtil.Logger.Error($"Failed to fire UpDownNotifyEvent. ErrCode: {errCode}");
            }
            if (null != client)
            {
                GC.KeepAlive(client);
            }
            LogUtil.Logger.Info($"Download percentage is {tmpPercentage}");
        }

        /// <summary>
        /// Sends the final download event. On an error it sends percent -1 unless saving as; on
        /// cancellation it sends nothing; on success it sends { Percent } as a string unless saving
        /// as.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            LogUtil.Logger.Info("Begin.");

            AddinEnvironment.RequestKeepAlive();

            Event evt = new Event
            {
                Name = uuidStr,
            };
            if (e.Error != null)
            {
                // An error combined with cancellation ends quietly, so a cancelled download is
                // never reported as a failure.
                if (e.Cancelled)
                {
                    LogUtil.Logger.Info("Download operation is cancelled.");
                    return;
                }
                LogUtil.Logger.Info("e.Error.");
                if (!ifSaveAs)
                {
                    evt.EventArgs = SerializeUtil.ToJson(new { uniqueId = uuidStr, percent = -1 });
                    EventHelper.FireCustomEvent(evt);
                }
            }
            else if (e.Cancelled)
            {
                LogUtil.Logger.Info("Has canceled download.");
            }
            else if(!ifSaveAs)
            {
                // The success payload uses the key Percent with a string value, the same shape the
                // download timer sends, rather than the { uniqueId, percent } shape of the
                // progress events.
                evt.EventArgs = SerializeUtil.ToJson(new { Percent = TmpPercentage.ToString() });
                int errCode = EventHelper.FireCustomEvent(evt);
                if (errCode != 0)
                {
                    LogUtil.Logger.Error($"Failed to fire {uuidStr}. ErrCode: {errCode}");
                }
                LogUtil.Logger.Info("Notified the download operation has completed.");
            }
            return;
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Drops repeated percentages before they reach the setter, which is where the progress
            // event is fired.
            if (e.ProgressPercentage == this.TmpPercentage) { return; }
            this.TmpPercentage = e.ProgressPercentage;
        }

        #endregion
    }
}
