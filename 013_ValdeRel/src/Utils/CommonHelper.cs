/*
 * Gathers static helpers used across the add-in: file reads and writes under a fixed subfolder of
 * the temp or roaming application data directory, error and timing log lines, version comparison,
 * a ping probe, user-agent and config reads, event posting, file hashing and substring extraction.
 * Most file and network helpers catch their exceptions, log them and return null, false or -1.
 * ReadTempFile, ComputeSha256 and CompareVersions let exceptions reach the caller. The write
 * helpers create missing directories before writing, and each read/write pair builds its path the
 * same way, so a key written by one is found by the other.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using ValdeRel.ContractHandlers;
using ValdeRel.Models;
using ValdeRel.Models.Consts;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ValdeRel.Utils
{
    public class CommonHelper
    {
        /// <summary>
        /// The result is the plain File.Exists answer, which is false for null or empty names. A
        /// warning naming appName is logged only when the file is missing and writeLog is set.
        /// </summary>
        public static bool FileExists(string fileName, string appName, bool writeLog = false)
        {
            bool isExists = File.Exists(fileName);
            if (!isExists && writeLog)
            {
                LogUtil.Logger.Warn("LocalApp " + appName + "  fileName is not exists :" + fileName);

            }
            return isExists;
        }

        public static int GetExceptionLineNumber(Exception ex)
        {
            // Takes the first frame of the exception's own stack trace. GetFileLineNumber gives 0
            // when no debug symbols are available, and SaveErrorLog treats 0 as unknown and leaves
            // it out.
            var line = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
            return line;
        }

        public static void SaveErrorLog(Exception ex, string func = "")
        {
            var line = GetExceptionLineNumber(ex);
            string errmsg = $"{func} has exception,message:{ex.Message},stack:{ex.StackTrace}";
            if (line > 0)
            {
                errmsg += $",linenumber:{line},";
            }
            LogUtil.Logger.Error(errmsg);
        }


        /// <summary>
        /// Replaces the file name in a possibly quoted command path with exeName, keeping the
        /// directory and its trailing backslash. Example: a leading quote followed by
        /// C:\App\old.exe and arguments without backslashes loses the quote. Its last backslash
        /// comes after App, so the result is C:\App\ plus exeName. A path without any backslash
        /// gives null.
        /// </summary>
        public static string ReCompareAppFileName(string path, string exeName)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            path = path.TrimStart('\"');
            string fileName = null;
            int lastIndex = path.LastIndexOf('\\');
            if (lastIndex != -1)
            {
                fileName = path.Substring(0, lastIndex + 1) + exeName;
            }
            return fileName;

        }


        /// <summary>
        /// Returns the fixed subfolder of the user's temp directory, with fileName appended when
        /// one is given; an empty fileName yields the folder itself.
        /// </summary>
        public static string GetTempPath(string fileName = "")
        {


            using (var processHelper = new ProcessHelper("ElbeVo"))
            {
                return Path.Combine(Path.GetTempPath(), "baiying", fileName);
            }

        }


        /// <summary>
        /// Returns the same fixed subfolder under the roaming ApplicationData folder, with fileName
        /// appended when one is given.
        /// </summary>
        public static string GetUserAppDataPath(string fileName = "")
        {
            using (var processHelper = new ProcessHelper("ElbeVo"))
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "baiying"), fileName);
            }
        }


        public static bool WriteTemp(string content, string fileName)
        {
            try
            {

                // fileName may contain subfolders. Missing directories are created first, and an
                // existing file is overwritten.
                string fullFilePath = Path.Combine(GetTempPath(), fileName);

                FileInfo fileInfo = new FileInfo(fullFilePath);
                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }
                using (StreamWriter sw = new StreamWriter(fullFilePath))
                {
                    sw.Write(content);
                    sw.Flush();
                    sw.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WriteTemp error {ex}");
                return false;
            }
        }

        /// <summary>
        /// Unlike ReadFileContent, a missing file or a read error throws to the caller.
        /// </summary>
        public static string ReadTempFile(string fileName)
        {
            var fullFilePath = Path.Combine(GetTempPath(), fileName);
            using (StreamReader resader = new StreamReader(fullFilePath))
            {
                return resader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns null both for a missing file and after logging a read error, so callers cannot
        /// tell the two apart.
        /// </summary>
        public static string ReadFileContent(string fileName)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    return null;
                }
                using (StreamReader resader = new StreamReader(fileName))
                {
                    return resader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ReadFileContent error {ex},fileName is {fileName}");
                return null;
            }

        }


        /// <summary>
        /// Stores content as a file named key under catalog in the roaming subfolder, replacing any
        /// earlier content. ReadUserAppData with the same key and catalog reads it back.
        /// </summary>
        public static bool WriteUserAppData(string key, string content, string catalog = "AddinStorage")
        {
            try
            {

                string fullFilePath = Path.Combine(GetUserAppDataPath(), catalog, key);

                FileInfo fileInfo = new FileInfo(fullFilePath);
                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }
                using (StreamWriter sw = new StreamWriter(fullFilePath))
                {
                    sw.Write(content);
                    sw.Flush();
                    sw.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"WriteUserAppData error message is {ex.Message},key is {key},content is {content}");
                return false;
            }
        }

        /// <summary>
        /// Returns null when nothing was stored for key or when the read fails.
        /// </summary>
        public static string ReadUserAppData(string key, string catalog = "AddinStorage")
        {
            try
            {
                var fullFilePath = Path.Combine(GetUserAppDataPath(), catalog, key);
                if (!File.Exists(fullFilePath))
                {
                    return null;
                }
                using (StreamReader resader = new StreamReader(fullFilePath))
                {
                    return resader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ReadUserAppData error key is {key}  ex:{ex}");
                return null;
            }


        }

        /// <summary>
        /// Recomputed on each read from the folder of the running assembly.
        /// </summary>
        public static string UtilPath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PelleRex.exe";
        /// <summary>
        /// Logs the label with a local time stamp to the millisecond and the Unix time in
        /// milliseconds, so that points in the log can be compared.
        /// </summary>
        public static void MakePoint(string pointDes)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            long unixTimestampMilliseconds = now.ToUnixTimeMilliseconds(); // 毫秒级 Unix 时间戳
           
            LogUtil.Logger.Info($"{pointDes} {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")},UnixTimestamp = {unixTimestampMilliseconds}.");
        }

        /// <summary>
        /// 比较版本，返回比较结果 less -1  equal 0 bigger 1
        /// </summary>
        /// <param name="version1"></param>
        /// <param name="version2"></param>
        /// <returns></returns>
        public static int CompareVersions(string version1, string version2)
        {
            
            // Missing trailing parts count as 0, and parts compare as numbers. Example: 1.2
            // against 1.2.0 gives 0, and 1.10 against 1.9 gives 1 because 10 > 9. int.Parse throws
            // on a non-numeric part, and a null argument throws on Split.
            string[] parts1 = version1.Split('.');
            string[] parts2 = version2.Split('.');

            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                int val1 = i < parts1.Length ? int.Parse(parts1[i]) : 0;
                int val2 = i < parts2.Length ? int.Parse(parts2[i]) : 0;

                if (val1 < val2)
                    return -1;
                else if (val1 > val2)
                    return 1;
            }

            return 0;
        }


        /// <summary>
        /// Returns the UA config as whatever Json.NET produces for untyped deserialization, unlike
        /// GetUserAgent, which reduces it to a string.
        /// </summary>
        public object GetuserAgent()
        {
            string jsonData = DataAccessContractHandler.ReadConfig("UA", null).Payload;
            object deserializeObject = JsonConvert.DeserializeObject(jsonData);
            return deserializeObject;
        }

        /// <summary>
        /// Tries name (1), name (2) and so on in the same folder until one is free or suffixMax is
        /// reached. Example: if a.txt and a (1).txt exist, the result is a (2).txt. After suffixMax
        /// attempts the last candidate is returned even though it exists.
        /// </summary>
        public static string GetExtensionNewFileName(string fileName, int suffixMax = 100)
        {
            string newFullName = fileName;
            int suffix = 0;
            try
            {
                while (File.Exists(newFullName) && suffix < suffixMax)
                {
                    // Candidates are always built from the original fileName, so suffixes replace
                    // each other instead of piling up.
                    FileInfo fileInfo = new FileInfo(fileName);
                    string baseName = Path.GetFileNameWithoutExtension(fileName);
                    newFullName =  $"{fileInfo.DirectoryName}\\{baseName} ({++suffix}){fileInfo.Extension}";
                }
               
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error($"GetExtensionNewFileName error ,message is {ex.Message},new fileName is {newFullName},suffix is {suffix}");
            }
            LogUtil.Logger.Info($"GetExtensionNewFileName,old fileName is {fileName},new fileName is {newFullName}");
            return newFullName;
        }

        /// <summary>
        /// Guards PingHost so that a call made while another ping is in flight returns early
        /// instead of pinging.
        /// </summary>
        public static bool IsPinging { get; set; }
        /// <summary>
        /// Returns the round-trip time in milliseconds on success, -1 for a non-success reply, -99
        /// when a ping is already running, and 0 when sending throws.
        /// </summary>
        public static async Task<double> PingHost(string host= "baidu.com")
        {
            if (IsPinging)
            {
                return -99;
            }
            IsPinging = true;
            double rs = 0;
            using (Ping ping = new Ping())
            {
                try
                {
                    PingReply reply = await ping.SendPingAsync(host);

                    if (reply.Status == IPStatus.Success)
                    {
                        rs = reply.RoundtripTime;
                        LogUtil.Logger.Info($"Ping to {host} successful. Time: {reply.RoundtripTime} ms");
                    }
                    else
                    {
                        rs = -1;
                        LogUtil.Logger.Info($"Ping to {host} failed. Status: {reply.Status}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
               
            }
            IsPinging = false;
            return rs;
        }

        /// <summary>
        /// Unlike GetUserAgent, this returns the raw UA payload without parsing, and only when the
        /// read reports ErrorCode 0. Any failure yields an empty string.
        /// </summary>
        public static string GetUA()
        {
            string userAgent = string.Empty;//user-agent
            try
            {
                Evritra.VantageService.Utilities.Contract.Response resp = DataAccessContractHandler.ReadConfig("UA", null);


                if (resp!=null && resp.ErrorCode==0)
                {
                    userAgent = resp.Payload;
                }
                
            }
            catch (Exception)
            {
            }
            return userAgent;
        }

        /// <summary>
        /// Delegates to CvHelper.IsAssemblyTrusted without a hash, so the answer comes from
        /// signature validation unless the bypass flag is set.
        /// </summary>
        public static bool CheckEvritraCheckCertificate(string fileName)
        {
            if (!CvHelper.IsAssemblyTrusted(fileName, out string debugInfo))
            {
                LogUtil.Logger.Warn($"CheckEvritraCheckCertificate failed, fileName is {fileName}, {debugInfo}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the serial number of the certificate loaded from fileName, or null after logging
        /// when no certificate can be loaded.
        /// </summary>
        public static string GetCertificate2(string fileName)
        {
            try
            {
                X509Certificate2 certificate = new X509Certificate2(fileName);
                return certificate.SerialNumber;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CheckCertificate2 fileName is " + fileName + ",error msg is " + ex.Message);
                return null;

            }
        }


        /// <summary>
        /// 向云控发送消息
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="data"></param>
        public static Task<int> FireCustomEvent(string eventName, object data)
        {
            // Runs on the thread pool and always completes with 0; a failure is only logged.
            return Task.Run(() => {
                int result = 0;
                string jsonStr = string.Empty;
                try
                {
                    // Null or an empty string is sent as empty EventArgs. Any other data is
                    // serialized with the shared date settings.
                    if (data != null && !data.Equals(string.Empty))
                    {
                        jsonStr = JsonConvert.SerializeObject(data, GlobalConsts.JsonDateSerializerSetting);
                    }
                    EventHelper.FireCustomEvent(new Event()
                    {
                        Name = eventName,
                        EventArgs = jsonStr
                    });
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"FireCustomEvent error message is {ex.Message},eventName is {eventName},json is {jsonStr}");
                }
                return result;
            });
        }

        /// <summary>
        /// Works like FireCustomEvent but forwards json unchanged, with no serialization.
        /// </summary>
        public static Task<int> FireCustomEventJson(string eventName, string json)
        {
            return Task.Run(() => {
                int result = 0;

                try
                {

                    EventHelper.FireCustomEvent(new Event()
                    {
                        Name = eventName,
                        EventArgs = json
                    });
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"FireCustomEvent error message is {ex.Message},eventName is {eventName},json is {json}");
                }
                return result;
            });
        }


        /// <summary>
        /// 写运行数据项
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool WriteDataAccessConfig(string key, string value)
        {
            return AddinSetting.LocalMachine.Write(key, value);
        }

        /// <summary>
        /// 读运行数据项
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string ReadDataAccessConfig(string key) {
            return AddinSetting.LocalMachine.Read(key);
        }

        /// <summary>
        /// Only a HEAD request is made, so nothing is downloaded. Returns -1 when the request
        /// fails, the status is not success, or the server sends no Content-Length.
        /// </summary>
        public static async Task<long> GetUrlSize(string fileUrl)
        {
            long fileSize = -1;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // 发送 HEAD 请求以获取文件大小
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, fileUrl))
                    {
                        using (HttpResponseMessage response = await client.SendAsync(request))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                if (response.Content.Headers.ContentLength.HasValue)
                                {
                                    fileSize = response.Content.Headers.ContentLength.Value;
                                }
                            }
                           
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetUrlSize error url:{fileUrl}  ex:{ex}");
            }
            return fileSize;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. CvHelper's own hash is uppercase, so any comparison
        /// between the two must ignore case.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    var result = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    LogUtil.Logger.Info($"ComputeSha256 filePath:{filePath} result:{result}");
                    return result;
                }
            }
        }

        /// <summary>
        /// Example: in a=1;b=2 with start a= and end ; the slice a=1 becomes 1. With start b= the
        /// end is not found, so the result is 2, or a failure when matchEnd is set. A missing
        /// startStr leaves Success false.
        /// </summary>
        public static DataResult<string> FinsStr(string str, string startStr, string endStr, bool matchEnd = false)
        {
            DataResult<string> rs = new DataResult<string>();
            try
            {
                int startIndex = str.IndexOf(startStr);
                if (startIndex < 0)
                {
                    return rs;
                }
                // The end search begins one character after where startStr starts, not after its
                // end.
                int endIndex = str.IndexOf(endStr, startIndex + 1);
                if (endIndex < 0)
                {
                    if (matchEnd)
                    {
                        return rs;
                    }
                    endIndex = str.Length;
                }

                string result = str.Substring(startIndex, endIndex - startIndex);
                // Replace removes every occurrence of startStr in the slice, not only the leading
                // one.
                result = result.Replace(startStr, "");

                rs.Data = result;
                rs.Success = true;
                return rs;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"FinsStr error message is {ex.Message},str is {str},startStr is {startStr},endStr is {endStr},matchEnd is {matchEnd}");
            }
            return rs;
        }
    }
}
