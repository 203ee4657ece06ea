/*
 * Removes launch-application files from a user-defined key, then deletes the key itself once no
 * files remain under it. Only the first type item of the request is used: its UserDefinedKeyType
 * setting names the key, and every file in its first file list is deleted before the remaining
 * files are re-read. The response is always a CommonResponse with ErrorCode "0" and RebootRequired
 * false.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Linq;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;
namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class DeleteUserDefinedKeyApplication
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            int errorCode = 0;
            bool hasRebooted = false;


    
            KBDManagerSettingsRequest request = JsonConvert.DeserializeObject<KBDManagerSettingsRequest>(payload);
            // Reads UDKTypeList[0] directly, so a null request or an empty UDKTypeList throws out
            // of Handle, since nothing here catches.
            UDKType type = request.UDKTypeList[0].Items.FirstOrDefault();
            if(type != null)
            {
                Setting setting = type.UDKSettingsList[0].Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyType);
                if(setting!=null)
                {
                    foreach (FileSetting file in type.UDKFileList[0].Items)
                    {
                        UserDefinedKeyAgent.Instance.DeleteLaunchAppFile(setting.value, file.key);
                    }

                    FileList deletedKeys = new FileList();
                    // The re-read has to follow the deletions. The key is removed only when the
                    // list it returns is empty, so a key keeps its entry while any file is left
                    // under it.
                    UserDefinedKeyAgent.Instance.GetLaunchAppFileSettings(setting.value, out deletedKeys,true);
                    if(deletedKeys.Items.Count==0)
                    {
                        UserDefinedKeyAgent.Instance.DeletUserDefinedKey(setting.value);
                    }
                }
            }



                CommonResponse commonResponse = new CommonResponse();
            commonResponse.ErrorCode = errorCode.ToString();
            commonResponse.RebootRequired = hasRebooted;
            commonResponse.Result = string.Empty;
            return new Response { Type = ResponseType.Object, Payload = commonResponse.ToJson(), ErrorCode = 0, ErrorDesc = "Success" };

        }
    }
}
