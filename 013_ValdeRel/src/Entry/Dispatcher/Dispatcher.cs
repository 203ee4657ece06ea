/*
 * Handler signature: takes a payload, may report progress, returns a Response.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace ValdeRel.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
