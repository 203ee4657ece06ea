/*
 * Keeps one process-wide RunningShellInfo snapshot that callers store and read back as JSON
 * through two contract handlers. SetRunningShellInfoHandle deserializes the payload and swaps the
 * shared reference, and GetRunningShellInfoHandle serializes whichever reference is current. Both
 * handlers report failures as error code 498 with the exception message instead of throwing.
 */
using System;
using GarneVel.CoreAddin.PayloadTypes.CommonShell;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.CommonShell
{
    static class RunningShellInfoCommand
    {
        /// <summary>
        /// Starts as an empty instance, so a read before any write still has an object to
        /// serialize. Being volatile lets the unlocked getter see the latest swapped reference.
        /// </summary>
        static volatile RunningShellInfo runningShellInfo = new RunningShellInfo();
        static object objLock = new object();

        public static Response GetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            Response response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                response.Payload = runningShellInfo.ToJson();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "GetRunningShellInfoHandle exception:"+e.Message;
            }
            return response;
        }

        public static Response SetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            Response response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                // If deserialization throws, the catch runs before the swap, so the previous
                // snapshot is kept.
                RunningShellInfo info = Serialization<RunningShellInfo>.FromJson(payload);
                lock (objLock)
                {
                    runningShellInfo = info;
                }

                response.Payload = "true";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "SetRunningShellInfoHandle exception:"+ e.Message;
                
            }

            return response;
        }

    }
}
