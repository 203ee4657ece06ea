/*
 * Exposes the add-in to the host through MEF as an IAddin and forwards every request to
 * RequestDispatcher. It also starts Dolby Vision and Dolby Voice setup once, when the type is
 * first used. The static constructor starts that setup on a background task and does not wait for
 * it, so early requests can arrive before either connection exists.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities;
using System;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using DolbyAccessAddin.ContractHandlers.DolbyVision;

namespace DolbyAccessAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Runs once, before the first AddinEntry instance is created or a static member is used.
        /// </summary>
        static AddinEntry()
        {
            DolbyAccessInitor.InitDolbyAccess();
        }
        
        public override string Name => "DolbyAccessAddin";

        // dispatch addin request to different handlers
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return DolbyAccessAddin.Entry.Dispatcher.RequestDispatcher.HandleRequest(req, progressCallback);
        }

    }

    public class DolbyAccessInitor
    {
        public static void InitDolbyAccess()
        {
            // The task is neither awaited nor stored, so InitDolbyAccess returns at once and any
            // failure stays inside the two catch blocks below.
            Task.Run(async () =>
            {
                try
                {
                    LogUtil.Logger.Info("DdolbyAccessAddin ,start initialization!");

                    // dolby vision initialization
                    var connection = await DolbyVisionRPCHelper.CreateAsyncConnection();
                    if (connection == null)
                    {
                        LogUtil.Logger.Info("init dolby vision connnection , this machine doesn't support dolby vision!");
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("error when Init DolbyAccess vision:" + e.ToString());
                }
                // A separate try block, so voice setup still runs when vision setup throws.
                try
                {
                    // dolby voice intialization
                    var voiceConnection = ContractHandlers.DolbyVoice.DolbyVoiceResponder.GetConnection();
                    if (voiceConnection == null)
                    {
                        LogUtil.Logger.Info("init dolby voice connnection , this machine doesn't support dolby voice!");
                    }

                    // Called even when no voice connection was obtained, because a null connection
                    // is only logged.
                    ContractHandlers.DolbyVoice.DolbyVoiceResponder.StartMonitoring();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("error when Init DolbyAccess voice:" + e.ToString());
                }
            });
        }

    }
}
