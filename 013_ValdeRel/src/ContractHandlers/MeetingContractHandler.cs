using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using ValdeRel.PayloadTypes.MeetingContract;
using ValdeRel.Utils;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValdeRel.ContractHandlers
{
    public static class MeetingContractHandler
    {

        /// <summary>
        /// EntryPoint must match the exported symbol names in byzhumu.dll exactly. Each call uses
        /// the cdecl convention.
        /// </summary>
        [DllImport("byzhumu.dll", EntryPoint = "?zhumuInit@@YAHPA_W00@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        static extern void zhumuInit(string appKey, string appSec, string appJwt);
        [DllImport("byzhumu.dll", EntryPoint = "?zhumuJoinNologin@@YAHPA_W00HH@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        static extern void zhumuJoinNologin(string meetid, string meetpass, string meetnick, int videoFlag, int autioFlag);

        public static Response ErrorResponse = new Response()
        {
            ErrorCode = 404,

            ErrorDesc = "Sorry",
            Type = ResponseType.Shortlived
        };

        /// <summary>
        /// Returns success as soon as the join thread is started. It does not wait for the join to
        /// finish, and failures inside the native calls do not reach this catch.
        /// </summary>
        public static Response StartMeeting(string payload, Action<Response> progressCallback = null)
        {
            Response response = new Response();
            try
            {           
                var payloadObjec = Serialization<MeetingRequest>.FromJson(payload);
                if (payloadObjec == null || string.IsNullOrEmpty(payloadObjec.MeetingNo))
                {
                    LogUtil.Logger.Info("Parameters or meetingno is null");
                    return new Response() { ErrorCode = 1, ErrorDesc = "Parameters or meetingno is null", Payload = "{}", Type = ResponseType.Shortlived };
                }             
                // The meeting password, nickname and flags are passed through as given. Only
                // MeetingNo is checked for being non-empty.
                JoinMeeting(payloadObjec.MeetingNo,payloadObjec.MeetingPass,payloadObjec.MeetingNick,payloadObjec.VideoFlag,payloadObjec.AudioFlag);         
                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "{}", Type = ResponseType.Shortlived };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error message is " + ex.Message);
                return ErrorResponse;
            }
   
            
        }

        private static async void JoinMeeting(string meetingNo, string meetingPass, string meetingNick, int videoFlag, int audioFlag)
        {
            // The native calls run on a dedicated STA thread. The library is initialized first,
            // then the join waits 1 s after initialization before it is called.
            Thread demotThread = new Thread(() =>
            {
                string appKey = "YOUR_APP_KEY";
                string appSec = "YOUR_APP_SECRET";
                string appjwt = string.Empty;
                zhumuInit(appKey, appSec, appjwt);    
                    Thread.Sleep(1000);
                    zhumuJoinNologin(meetingNo, meetingPass, meetingNick, videoFlag, audioFlag);
               });
            demotThread.SetApartmentState(ApartmentState.STA);
            demotThread.Start();
        }
    }
}
