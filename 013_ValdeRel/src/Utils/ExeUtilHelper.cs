/*
 * Waits for another process to leave a result in a named file in the user's temp folder. It polls
 * every half second, empties the file once content appears, and returns that content or a fixed
 * timeout message.
 */
using Evritra.VantageService.Utilities;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ValdeRel.Utils
{
    public class ExeUtilHelper
    {
        // wait lid result timeout in seconds
        public static int TimeoutSecond = 600;
        /// <summary>
        /// Wait for result in a loop
        /// every half second, if file not found or empty continue
        /// </summary>
        /// <param name="resultName"> file name which stored result, in user temp folder.</param>
        /// <returns></returns>
        public async static Task<string> WaitUtilResult(string resultName) {
            // totalSecond advances 0.5 per 500 ms delay, so the default 600 allows 1200 polls.
            // Time spent reading the file is not counted.
            var lidResultPath = CommonHelper.GetTempPath(resultName);
            double totalSecond = 0;
            while (totalSecond < TimeoutSecond) {
                if (File.Exists(lidResultPath)) {
                    try
                    {
                        var result = CommonHelper.ReadFileContent(lidResultPath);
                        if (!string.IsNullOrEmpty(result))
                        {
                            // The file is emptied rather than deleted, so a later wait on the same
                            // name sees an empty file and keeps polling until new content arrives.
                            CommonHelper.WriteTemp("", resultName); // clear the file to avoid reading again
                            return result;
                        }
                    }
                    catch (Exception ex) {
                        // A read error is only logged, and polling continues until the timeout.
                        LogUtil.Logger.Error($"read {lidResultPath} error,{ex.Message}");
                    }
                    
                }
                totalSecond += 0.5;
                await Task.Delay(500);
            }
            
            // On timeout this fixed text is returned instead of null or an exception.
            return "Read lid result timeout ";
        }

    }
}
