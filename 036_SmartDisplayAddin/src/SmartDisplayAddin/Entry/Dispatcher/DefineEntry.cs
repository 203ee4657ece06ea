/*
 * Declares CommandHandler, the payload-in, Response-out shape that SmartDispalyResponder's static
 * handlers follow, with an optional progress callback defaulting to null.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.ContractHandlers;
using SmartDisplayAddin.AddinStatusMgrHandlers;
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using SmartDisplayAddin.Entry.Dispatcher;

namespace SmartDisplayAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
