using System;
using Evritra.VantageService.Utilities.Contract;

namespace SmartNoiseCancelledAddin.Entry.Reflection;

/// <summary>A command's handler as RequestDispatcher maps it: the request's payload in, the reply out.</summary>
public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
