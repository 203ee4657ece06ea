/*
 * Reads, writes and deletes local-machine settings through AddinSetting.LocalMachine for contract
 * calls. Each method returns a Response with ErrorCode 0 and ErrorDesc Succeed, or the shared
 * ErrorResponse when an exception is caught.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.PayloadTypes;
using Evritra.VantageService.Utilities;

namespace ValdeRel.ContractHandlers
{
    /// <summary>
    /// 配置读取
    /// </summary>
    public static class DataAccessContractHandler
    {

        public static Response WriteConfig(string payload, System.Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("WriteConfig:" + payload);
            var response = new Response();
            try
            {
                // A payload that deserializes to null writes nothing but still reports success.
                var settingInfo = SerializeUtil.Serialization<SettingRequest>.FromJson(payload);
                if (settingInfo != null)
                {
                    AddinSetting.LocalMachine.Write(settingInfo.Key, settingInfo.Value);
                }

                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                response.Payload = "";
                response.Type = ResponseType.String;
                return response;

            }
            catch (System.Exception)
            {

                return ErrorResponse;

            }




        }


        public static Response ReadConfig(string payload, System.Action<Response> progressCallback = null)
        {
            var response = new Response();
            try
            {
                string valueStr = "";
                // A null or empty key skips the read and returns an empty payload with success.
                if (!string.IsNullOrEmpty(payload))
                {
                    valueStr = AddinSetting.LocalMachine.Read(payload);
                }

                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                response.Payload = valueStr;
                response.Type = ResponseType.String;
                return response;
            }
            catch (System.Exception e)
            {
                return ErrorResponse;

            }




        }

        public static Response ReadLowerConfig(string payload, System.Action<Response> progressCallback = null)
        {
            // The key is lower-cased before delegating to ReadConfig, e.g. a request for UserName
            // reads the key username.
            payload = payload.ToLower();
            return ReadConfig(payload, progressCallback);
        }

        public static Response DeleteConfig(string payload, System.Action<Response> progressCallback = null)
        {
            var response = new Response();
            try
            {

                bool isSucceed = false;
                if (!string.IsNullOrEmpty(payload))
                {
                    isSucceed = AddinSetting.LocalMachine.Delete(payload);
                }

                response.ErrorCode = 0;
                response.ErrorDesc = "Succeed";
                // The payload is the Delete result as text, True or False. An empty key yields
                // False without calling Delete.
                response.Payload = isSucceed.ToString();
                response.Type = ResponseType.String;
                return response;
            }
            catch (System.Exception e)
            {
                return ErrorResponse;

            }




        }

        /// <summary>
        /// A single shared instance is returned by every catch in this class, so callers see
        /// ErrorCode 404 and ErrorDesc Sorry for any exception here. Its Payload is left unset.
        /// </summary>
        public static Response ErrorResponse = new Response
        {
            ErrorCode = 404,
            ErrorDesc = "Sorry",
            Type = ResponseType.String
        };


    }

}
