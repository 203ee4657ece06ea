/*
 * Declares the command handler signature: a payload string plus an optional progress callback,
 * returning a Response.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.Addin;

namespace SmartScenarioAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
