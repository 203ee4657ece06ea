/*
 * Defines the handler shape: a string payload and an optional progress callback, returning a
 * Response.
 */
using System;
using Evritra.VantageService.Utilities.Contract;

namespace SmartNoiseCancelledAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
