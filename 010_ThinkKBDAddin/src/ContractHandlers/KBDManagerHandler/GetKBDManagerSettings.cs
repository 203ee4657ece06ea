using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class GetKBDManagerSettings
    {
        /// <summary>
        /// The keyboard's current settings beside its capabilities (GetKBDCapability): the Fn states and the Fn/Ctrl
        /// swap as the base utility driver reports them (left out when it does not answer), and the user-defined keys.
        /// </summary>
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var names = KBDManagerContractConstants.Get;
            var settings = new SettingsResponse { List = new SettingList() };
            var fnState = new FnStateAgent();
            if (fnState.GetFnState())
            {
                settings.List.Items.Add(new Setting { key = names.PrimaryFunction, value = fnState.FnPrimaryFunction ? names.Select : names.Unselect });
                settings.List.Items.Add(new Setting { key = names.FnStickKey, value = Convert.ToString(fnState.FnStickKey) });
                settings.List.Items.Add(new Setting { key = names.FnLock, value = Convert.ToString(fnState.FnLock) });
            }

            bool swapped = false;
            if (new FnCtrlAgent().GetFnKeyLocation(ref swapped))
            {
                settings.List.Items.Add(new Setting { key = names.FnCtrlSwap, value = Convert.ToString(swapped) });
            }

            settings.UDKTypeList = UserDefinedKeyAgent.Instance.GetUDKTypeList();
            return new Response { Type = ResponseType.Success, Payload = JsonConvert.SerializeObject(settings), ErrorCode = 0, ErrorDesc = "Success" };
        }
    }
}
