using Evritra.VantageService.Utilities;
using PelleRex.Utils;
using System;
using System.Diagnostics;
using System.IO;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace PelleRex
{
    public class CommonHelper
    {
        public static bool FileExists(string fileName, string appName, bool writeLog = false)
        {
            bool existFile = File.Exists(fileName);
            if (!existFile && writeLog)
            {
                LogUtil.Logger.Warn("LocalApp " + appName + "  fileName is not exists :" + fileName);
            }
            return existFile;
        }
        public static int GetExceptionLineNumber(Exception ex)
        {
            return new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
        }

        /// <summary>
        /// 保存错误日志
        /// </summary>
        public static void SaveErrorLog(Exception ex, string func = "")
        {
            int lineNumber = GetExceptionLineNumber(ex);

            string messge = func + " has exception,message:" + ex.Message + ",stack:" + ex.StackTrace;
            // The line number is appended only when positive, which requires symbol files.
            if (lineNumber > 0)
            {
                messge += ($",linenumber:{lineNumber},");
            }
            LogUtil.Logger.Error(messge);
        }

        //从上级目录中查找exe文件
        public static string ReCompareAppFileName(string path, string exeName)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Only a leading quote is removed. The exe name replaces the last path segment, so
            // "\"C:\a\b.exe" with "c.exe" gives "C:\a\c.exe". A path with no backslash gives null.
            path = path.TrimStart('"');

            string result = null;

            int fileLength = path.LastIndexOf('\\');
            if (fileLength != -1)
            {
                result = path.Substring(0, fileLength + 1) + exeName;
            }

            return result;
        }

        /// <summary>
        /// Gives the "baiying" folder under the temp path. Impersonation of the console user lasts
        /// only while the path is built.
        /// </summary>
        public static string GetTempPath(string fileName = "")
        {
            using (new ProcessHelper())
            {
                return Path.Combine(Path.GetTempPath(), "baiying", fileName);
            }
        }

        /// <summary>
        /// 将内容写入临时文件
        /// </summary>
        public static bool WriteTemp(string content, string fileName)
        {
            // Overwrites any existing file, making the "baiying" folder if needed. Any failure
            // returns false and is not logged.
            try
            {
                Directory.CreateDirectory(GetTempPath(""));
                StreamWriter streamWriter = new StreamWriter(Path.Combine(GetTempPath(""), fileName));
                streamWriter.Write(content);
                streamWriter.Flush();
                streamWriter.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws if the file is missing, unlike ReadFileContent, which returns null.
        /// </summary>
        public static string ReadTempFile(string fileName)
        {
            using (var streamReader = new StreamReader(Path.Combine(GetTempPath(""), fileName)))
            {
                return streamReader.ReadToEnd();
            }
        }

        //读取文件内容
        public static string ReadFileContent(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            using (var streamReader = new StreamReader(fileName))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
