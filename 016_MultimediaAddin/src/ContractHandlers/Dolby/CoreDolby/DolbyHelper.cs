using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    /// <summary>
    /// Response building, logging and string helpers shared by the audio profile handlers.
    /// </summary>
    public static class DolbyHelper
    {
        public static void FormatResponseLogger(Response response, string command)
        {
            LogUtil.Logger.Info($"{command}: errorCode={response?.ErrorCode} payload={response?.Payload}");
        }

        public static Response GenerateResponse(string payload, ResponseType type)
        {
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = payload, Type = type };
        }

        public static string BoolStr(bool value) => value ? "True" : "False";

        public static bool StrCompareEqual(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
