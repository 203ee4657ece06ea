/*
 * Writes registry values from a JSON request, but only for locations under an allow-listed prefix.
 * After writing, it reads the same locations back through RequestKeyChildrenCommand.Handle and
 * returns them as the payload. Locations outside the list are skipped without error. A location
 * that is a symbolic link, or lies under one, stops the whole request at once with error 498 and
 * no payload. An exception for one location is logged and recorded on the response, and the loop
 * goes on with the next location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public class RequestSetKeyChildrenCommand
    {
        private static readonly IRegistryQuery RegistryQuery = Device.Registry;

        /// <summary>
        /// Entries are matched as case-insensitive prefixes of the requested location, so any key
        /// below the listed path is accepted.
        /// </summary>
        private static readonly IEnumerable<string> WhiteList = new List<string>
        {
            @"HKCU\SOFTWARE\Evritra" // By default, it is not possible to open HKEY_CURRENT_USER key, but we can open it in service side after HKCU convert to HKU{SID}
        };

        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var request = Serialization<KeyChildrenRequest>.FromJson(payload);
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed"
            };
            foreach (var key in request.KeyList)
            {
                try
                {
                    // A null Location throws here, and the catch below records it as a 498 error
                    // for that entry.
                    if (!WhiteList.Any(f => key.Location.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // This check runs before any write for this location, but values already
                    // written for earlier locations stay written when it returns.
                    if (SymLinkKeyHelper.IsSymlinkRegistryKey(key.Location))
                    {
                        response = new Response
                        {
                            ErrorCode = 498,
                            ErrorDesc = "Write Regkey exception: " + key.Location + " is a symbolic link!!"
                        };
                        return response;
                    }
                    // Each value is written with its own declared type; a null KeyChildren throws
                    // and is caught below.
                    foreach (var keyChild in key.KeyChildren)
                    {
                        RegistryQuery.WriteValue(key.Location, keyChild.Name, keyChild.Value, true, keyChild.Type);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.Message);
                    // A later location that succeeds does not reset these fields, so the response
                    // carries the message of the last failure.
                    response.ErrorCode = 498;
                    response.ErrorDesc = "Write Regkey exception:" + ex.Message;
                }
            }

            // The read-back reuses the original payload, so it lists every requested location,
            // including those the allow-list skipped.
            var allKeys = RequestKeyChildrenCommand.Handle(payload, reportProgress);
            response.Payload = allKeys.Payload;
            return response;
        }
    }
}
