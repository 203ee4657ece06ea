/*
 * Resolves the program's install folder, a shared common-application-data folder, the user profile
 * folder and per-user local data folders. It also unpacks zip archives so that the target folder
 * is replaced only after a full extraction has succeeded. ExtractZipFile stages the files in a
 * sibling folder and then swaps it in for the target. It reports the outcome as a
 * DataResultEx<string> rather than throwing.
 */
using Evritra.VantageService.Utilities;
using ValdeRel.Models;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ValdeRel.Utils
{
    public class PathHelper
    {
        /// <summary>
        /// 执行文件所在路径
        /// 可获取安装的程序目录
        /// </summary>
        public static string AssemblyPath { get { return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); } }

        /// <summary>
        /// 百应在ProgramData下的目录，存放公共的东西
        /// 日志、百应程序信息
        /// </summary>
        public static string BaiyingProgramDataPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\baiying"; } }

        /// <summary>
        /// 获取当前用户的家目录
        /// </summary>
        public static string TempUserProfilPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }

        /// <summary>
        /// 解压ZIP文件的通用方法
        /// </summary>
        /// <param name="zipPath">ZIP文件路径</param>
        /// <param name="extractPath">解压目标目录</param>
        /// <returns>解压是否成功</returns>
        public async static Task<DataResultEx<string>> ExtractZipFile(string zipPath, string extractPath, bool removeZip = false)
        {
            // The staging path is declared outside the try so that the catch can delete a partly
            // extracted staging folder.
            string tempExtractPath = null;

            try
            {
                // Create temporary extraction path
                tempExtractPath = extractPath + "_temp";

                // Check if zip file exists
                if (!File.Exists(zipPath))
                {
                    return new DataResultEx<string>
                    {
                        Code = 404,
                        Success = false,
                        Message = $"Zip file not found: {zipPath}"
                    };
                }
                // Delete temporary directory if it already exists
                if (Directory.Exists(tempExtractPath))
                {
                    // ExtractToDirectory throws when a file it would write already exists, so a
                    // leftover staging folder from an earlier run is removed first.
                    Directory.Delete(tempExtractPath, true);
                }

                // Extract to temporary directory
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempExtractPath);

                // Delete target directory if it already exists
                if (Directory.Exists(extractPath))
                {

                    // The old target is removed only after extraction succeeded, so a damaged
                    // archive leaves it untouched. Directory.Move needs the destination to be
                    // absent, and between this delete and the move the target does not exist.
                    // Because the staging folder is the target path plus _temp, both share a
                    // parent and the move stays on one volume.
                    Directory.Delete(extractPath, true);

                }

                // Atomic move: directory move operation is atomic
                Directory.Move(tempExtractPath, extractPath);

                // Clean up temporary files and original zip file
                if (removeZip)
                {
                    try
                    {
                        // A failed delete is retried once. If both attempts fail, only the first
                        // exception is logged, and extraction is still reported as successful.
                        File.Delete(zipPath);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            File.Delete(zipPath);
                        }
                        catch (Exception)
                        {
                        }
                        LogUtil.Logger.Error($"ExtractZipFile remove zip {zipPath} file error,{ex}");

                    }
                }



                // Code keeps its default on success. Failures use 404 for a missing archive and
                // 500 for any exception.
                return new DataResultEx<string>
                {
                    Success = true,
                    Message = "Extraction completed successfully"
                };
            }
            catch (Exception ex)
            {
                // Clean up partial files on exception
                try
                {

                    // The cleanup is guarded on its own, so a failure here is only logged and the
                    // 500 result is still returned.
                    if (tempExtractPath != null && Directory.Exists(tempExtractPath))
                    {
                        Directory.Delete(tempExtractPath, true);
                    }
                }
                catch (Exception cleanupEx)
                {
                    LogUtil.Logger.Error("Failed to clean up temp directory: " + cleanupEx.Message);
                }

                LogUtil.Logger.Error("Failed to handle zip file: " + ex.Message);
                return new DataResultEx<string>
                {
                    Code = 500,
                    Success = false,
                    Message = $"Extraction completed,{ex.Message}"
                };
            }
        }
        /// <summary>
        /// 获取百应的一个程序目录
        /// 其他路径也可用此方法生成，不仅仅是应用程序目录
        /// </summary>
        /// <param name="subPath">子目录</param>
        public static string GetBaiyingAppDataPath(string subPath)
        {
            using (ProcessHelper process = new ProcessHelper("ElbeVo"))
            {
                // Path.Combine places subPath under fixed folders in local application data. A
                // rooted subPath replaces the whole prefix, and a null one throws.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evritra", "baiying", subPath);
            }
        }
    }
}
