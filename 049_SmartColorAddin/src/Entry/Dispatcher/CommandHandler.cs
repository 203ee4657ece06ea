/*
 * Signature every command handler shares: payload in, Response out, optional progress callback.
 */
using System;
using Evritra.VantageService.Utilities.Contract;

namespace SmartColorAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
