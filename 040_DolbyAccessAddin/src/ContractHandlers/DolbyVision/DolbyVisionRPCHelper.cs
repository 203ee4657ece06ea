/*
 * Queries and changes the picture mode through an external app service. The availability, get, set
 * and list methods each open a fresh connection through CreateAsyncConnection and dispose it when
 * their using block ends. The get, set and list methods each send one ValueSet whose Command key
 * names the operation. Nothing is shared between calls but the constants. Errors in those four
 * methods are logged and turned into false, null or an empty array, while CreateAsyncConnection
 * lets exceptions reach its caller.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace DolbyAccessAddin.ContractHandlers.DolbyVision
{
    /// <summary>
    /// Member names are what SetActiveMode sends and what GetActiveMode parses, so renaming a
    /// member changes the strings exchanged with the service.
    /// </summary>
    public enum DolbyVisionMode
    {
        DV_Dark = 0,
        DV_Bright,
        DV_Vivid,
    }

    public class DolbyVisionRPCHelper
    {
        public const string DOLBY_VISION_APP_SERVICE_NAME = "com.dolby.dvappservice";
        /// <summary>
        /// Package family names tried in turn by CreateAsyncConnection: the headless one first,
        /// then the UI one.
        /// </summary>
        public const string DOLBY_VISION_HEADLESS_PFN = "DolbyLaboratories.DolbyVisionAccess_rz1tebttyb220";
        public const string DOLBY_VISION_UI_PFN = "DolbyLaboratories.DolbyVisionHDR_rz1tebttyb220";
        /// <summary>
        /// Reply and request keys: Data carries the mode name in both directions, Result holds the
        /// entry count of the mode list, and Status must equal OK for a set to count as done.
        /// </summary>
        public static string DataProperty = "Data";
        public static string ResultProperty = "Result";
        public static string StatusString = "Status";
        public static string OkString = "OK";

        public const string DOLBY_COMMAND = "Command";
        public const string DOLBY_COMMAND_GET_ACTIVE_MODE = "GetPictureMode";
        public const string DOLBY_COMMAND_SET_MODE = "SetPictureMode";
        public const string DOLBY_COMMAND_GET_AVAILABLE_MODE_LIST = "GetPictureModeList";

        /// <summary>
        /// List replies name their entries Entry_1, Entry_2 and so on, up to the Result count.
        /// </summary>
        public const string PICTURE_MODE_ENTRY_PREFIX = "Entry_";

        /// <summary>
        /// Returns an open connection, or null when neither package accepts it; the caller owns the
        /// result and must dispose it. The same object is reused for the second attempt, with only
        /// its package family name changed.
        /// </summary>
        public static async Task<AppServiceConnection> CreateAsyncConnection()
        {
            try
            {
                var con = new AppServiceConnection();
                con.AppServiceName = DOLBY_VISION_APP_SERVICE_NAME;
                //先尝试连接headless
                con.PackageFamilyName = DOLBY_VISION_HEADLESS_PFN;
                var status = await con.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    //尝试连接UI
                    con.PackageFamilyName = DOLBY_VISION_UI_PFN;
                    status = await con.OpenAsync();
                }

                if (status != AppServiceConnectionStatus.Success)
                {
                    con = null;
                }

                return con;

            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Reports true only when a connection opens; no command is sent, and the connection is
        /// disposed right away.
        /// </summary>
        public async static Task<bool> GetIsDolbyVisionAvaliable()
        {
            try
            {
                // A using block tolerates a null connection, so the false case needs no separate
                // check.
                using (var con = await CreateAsyncConnection())
                {
                    return con != null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby vision GetIsDolbyVisionAvaliable error,message:{ex.Message}");
            }
            return false;
        }

        public async static Task<DolbyVisionMode?> GetActiveMode()
        {
            try
            {

                using (var con = await CreateAsyncConnection())
                {
                    if (con == null)
                    {
                        return null;
                    }

                    var payload = new ValueSet();
                    payload[DOLBY_COMMAND] = DOLBY_COMMAND_GET_ACTIVE_MODE;
                    var response = await con.SendMessageAsync(payload);
                    if (response != null && response.Status == AppServiceResponseStatus.Success)
                    {
                        // TryParse matches member names such as DV_Vivid, and numeric text such as
                        // "1" also parses, giving DV_Bright; a non-string value (which the as cast
                        // turns into null) or an unknown name falls through to the null return.
                        if (Enum.TryParse(response.Message[DataProperty] as string, out DolbyVisionMode mode))
                        {
                            return mode;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby vision GetActiveMode error,message:{ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the reply arrives and its Status value is exactly OK; a failed
        /// connection, a failed send or any other status gives false.
        /// </summary>
        public async static Task<bool> SetActiveMode(DolbyVisionMode mode)
        {
            try
            {
                using (var con = await CreateAsyncConnection())
                {
                    if (con == null)
                    {
                        return false;
                    }

                    var payload = new ValueSet();
                    payload[DOLBY_COMMAND] = DOLBY_COMMAND_SET_MODE;
                    // The mode goes by name, so DV_Bright is sent as "DV_Bright" rather than 1.
                    payload[DataProperty] = mode.ToString();
                    var response = await con.SendMessageAsync(payload);
                    if (response != null && response.Status == AppServiceResponseStatus.Success)
                    {
                        return (response.Message[StatusString] as string) == OkString;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby vision SetActiveMode error,param: {mode},message:{ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Returns mode names in the order of their entry numbers; on failure the array holds
        /// whatever was collected before it, which is empty when the connection fails.
        /// </summary>
        public async static Task<string[]> GetAvaliableModes()
        {
            var List = new List<string>();
            try
            {
                using (var con = await CreateAsyncConnection())
                {
                    if (con == null)
                    {
                        return List.ToArray();
                    }
                    var payload = new ValueSet();
                    payload[DOLBY_COMMAND] = DOLBY_COMMAND_GET_AVAILABLE_MODE_LIST;
                    
                    var response = await con.SendMessageAsync(payload);
                    if (response != null && response.Status == AppServiceResponseStatus.Success)
                    {
                        // The cast unboxes, so Result must be a boxed int; anything else throws
                        // and is logged.
                        int count = (int)response.Message[ResultProperty];
                        // Entries start at 1: a count of 3 reads Entry_1, Entry_2 and Entry_3, and
                        // a count of 0 or less adds nothing.
                        for (int i = 1; i <= count; i++)
                        {
                            string modeName = (string)response.Message[PICTURE_MODE_ENTRY_PREFIX + i.ToString()];
                            List.Add(modeName);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"dolby vision GetAvaliableModes error,message:{ex.Message}");
            }

            return List.ToArray();
        }
    }
}
