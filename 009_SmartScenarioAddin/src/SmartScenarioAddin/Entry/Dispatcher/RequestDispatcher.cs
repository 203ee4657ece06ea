/*
 * Routes each request by contract name, then command name, to a ScenarioResponder handler that
 * receives the payload and progress callback. An unknown pair gets a 404 response. An exception
 * thrown during lookup or by the handler becomes a response carrying the exception's HResult and
 * message.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;

namespace SmartScenarioAddin.Entry.Dispatcher
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Both levels use exact, case-sensitive string keys. Only the Vantage.SmartScenarioAddin
        /// contract is registered, and the static initializer builds the map once.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
        new Dictionary<string, Dictionary<string, CommandHandler>>()
        {
            [ContractConstants.ContractName] = new Dictionary<string, CommandHandler>()
            {
                [ContractConstants.GetAbility] = ContractHandlers.ScenarioResponder.GetAbilityCommand,
                [ContractConstants.GetSceneStatus] = ContractHandlers.ScenarioResponder.GetSceneStatusCommand,
                [ContractConstants.SetSceneMode] = ContractHandlers.ScenarioResponder.SetSceneModeCommand,
                [ContractConstants.ResetScene] = ContractHandlers.ScenarioResponder.ResetSceneCommand,
                [ContractConstants.RecogPause] = ContractHandlers.ScenarioResponder.RecogPauseCommand,
                [ContractConstants.RecogRestore] = ContractHandlers.ScenarioResponder.RecogRestoreCommand,
                [ContractConstants.UninstallReset] = ContractHandlers.ScenarioResponder.UninstallResetCommand,
                [ContractConstants.AutomationTest] = ContractHandlers.ScenarioResponder.AutomationTestCommand,
                [ContractConstants.GetCurrentProfile] = ContractHandlers.ScenarioResponder.GetCurrentProfileCommand,
                [ContractConstants.CloseTips] = ContractHandlers.ScenarioResponder.CloseTipsCommand,
                [ContractConstants.SetDispatch] = ContractHandlers.ScenarioResponder.SetDispatchCommand,
            }
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // A null Contract or Command makes the dictionary lookup throw, and the catch
                // below turns that into an error response.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // An unsupported pair reports ErrorCode 404 with Type SUCCESS, for example
                // "Vantage.SmartScenarioAddin-Foo is not supported".
                return new Response()
                {
                    ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                    ErrorCode = 404,
                    Type= ResponseType.SUCCESS
                };
            }
            catch (Exception e)
            {
                // Type is not set here, unlike in the 404 response.
                return new Response()
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message
                };
            }
        }
    }
}
