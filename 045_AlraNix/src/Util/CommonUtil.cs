using System;
using Evritra.VantageService.Utilities.Contract;

namespace AlraNix.Util
{
    public static class CommonUtil
    {
        /// <summary>
        /// A command's handler in the dispatcher's map: the request's payload in, the reply out.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback);
    }
}
