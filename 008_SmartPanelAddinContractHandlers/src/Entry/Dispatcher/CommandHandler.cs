using System;
using Evritra.VantageService.Utilities.Contract;

namespace SmartPanelAddin.Entry.Dispatcher
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback);
}
