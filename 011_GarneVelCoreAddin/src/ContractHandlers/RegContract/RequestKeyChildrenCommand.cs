/*
 * Reads registry values under each requested location and under all of its subkeys, then returns
 * them as one JSON event response. Handle parses the request and walks every location while an
 * ImpersonateHelper is alive. GetChildrenKeys recurses depth-first and returns a flat list with
 * one KeyList per key that has values. Every value is tagged as String.
 */
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public class RequestKeyChildrenCommand
    {
        private static readonly IRegistryQuery RegistryQuery = Device.Registry;

        public static Response Handle(string payload, System.Action<Response> reportProgress)
        {
            // The helper is disposed only when Handle returns, so every registry query in the
            // recursive walk runs while it is alive.
            using var impersonateHelper = new ImpersonateHelper();

            var request = Serialization<KeyChildrenRequest>.FromJson(payload);
            var keys = new List<KeyList>();
            foreach (var key in request.KeyList)
            {
                // Lists are appended in request order, so overlapping locations such as "A" and
                // "A\B" report the values of "A\B" twice.
                keys.AddRange(GetChildrenKeys(key.Location));
            }

            var keyValues = new KeyChildrenResponse { KeyList = keys.ToArray() };

            // ErrorCode is 0 even when no location produced any value.
            return new Response { ErrorCode = 0, Type = ResponseType.Event, Payload = keyValues.ToJson() };
        }

        /// <summary>
        /// A blank location gives an empty list and stops that branch; otherwise the key's own
        /// values come first, followed by each subkey's results in the order the query returns
        /// them.
        /// </summary>
        private static IEnumerable<KeyList> GetChildrenKeys(string location)
        {
            var keyList = new List<KeyList>();

            if (string.IsNullOrWhiteSpace(location))
            {
                return keyList;
            }

            var children = RegistryQuery.QueryAll(location, true);
            if (children != null)
            {
                // A KeyList is added only when the value query returns a collection, so a null
                // result adds no entry but its subkeys are still walked.
                keyList.Add(new KeyList()
                {
                    Location = location,
                    KeyChildren = children.Select((keyValue) => new KeyChild()
                    {
                        Name = keyValue.Key,
                        Type = RegistryKind.String,
                        Value = keyValue.Value
                    }).ToArray()
                });
            }

            var keys = RegistryQuery.QuerySubKeys(location, true);
            if (keys == null)
            {
                return keyList;
            }

            foreach (var key in keys)
            {
                // Child paths are joined with a backslash, for example "HKLM\SOFTWARE" with subkey
                // "A" becomes "HKLM\SOFTWARE\A".
                keyList.AddRange(GetChildrenKeys(location + "\\" + key));
            }

            return keyList;
        }
    }
}
