/*
 * Handler shapes for the dispatcher: one takes a raw payload string, the other a whole Request.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace ThinkSpectrumAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null );
    
    public delegate Response CommandHandlerOnChange(Request req, Action<Response> progressCallback = null);
}
