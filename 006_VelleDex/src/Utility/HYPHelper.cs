/*
 * Asks a device-filter service over RPC whether certain hypothesis groups apply to this device and
 * turns the answers into booleans. Each method builds a Request for contract
 * Utilities.DeviceFilter with command calc and a payload naming one variable, sends it through an
 * RpcClient bound to a fixed client id, and reads Result from the DevFilterResponse inside the
 * reply payload. The methods differ in their defaults: IsBaiyingSupport falls back to false, while
 * HasSupportPage and IsSupportMachineFix fall back to true when the answer is missing or the call
 * fails.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.DevFilter;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;


namespace VelleDex.Utility
{
    public class HYPHelper
    {
        /// <summary>
        /// Identifier handed to each RpcClient; it is passed as is and not interpreted here.
        /// </summary>
        private const string HypergatewayClientId = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Returns true only when the remote Result is a string that bool.TryParse accepts as true,
        /// such as "True" or "true"; a missing result, other text or any exception leaves false.
        /// </summary>
        public static bool IsBaiyingSupport()
        {
            bool result = false;
            try
            {
                Request contract = new Request();
                contract.Contract = "Utilities.DeviceFilter";
                contract.Command = "calc";
                contract.Payload = "{\"var\": \"HypothesisGroups.ITDM_ShowSmartDiagnostic\"}";
                string request = contract.ToJson();

                RpcClient rpcClient = new RpcClient(HypergatewayClientId);
                string resp = rpcClient.MakeRequest(request, null, null);
                Response rslt = Response.FromJson(resp);
                DevFilterResponse rslt2 = Serialization<DevFilterResponse>.FromJson(rslt.Payload);
                if (rslt2.Result != null)
                {
                    LogUtil.Logger.Info($"Response for ITDM_ShowSmartDiagnostic: {rslt2.Result}");
                    bool enabled;
                    // The cast throws if Result is not a string, for example a boxed bool, and the
                    // catch keeps the false default.
                    bool.TryParse((string)rslt2.Result, out enabled);
                    result = enabled;
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Warn("InnerException: " + ex.Message);
            }

            LogUtil.Logger.Info($"IsBaiyingSupport result {result}");
            return result;
        }
 
        /// <summary>
        /// The remote flag has the opposite sense to the return value: a Result of "true" means the
        /// page is disabled and returns false, while "false", unparseable text, a null Result or a
        /// failed call return true.
        /// </summary>
        public static bool HasSupportPage()
        {
            bool hasSupportPage = true;
            try
            {
                Request contract = new Request();
                contract.Contract = "Utilities.DeviceFilter";
                contract.Command = "calc";
                contract.Payload = "{\"var\": \"HypothesisGroups.VirtualExpert\"}";
                string request = contract.ToJson();
                RpcClient rpcClient = new RpcClient(HypergatewayClientId);
                string resp = rpcClient.MakeRequest(request, null, null);
                Response rslt = Response.FromJson(resp);
                DevFilterResponse rslt2 = Serialization<DevFilterResponse>.FromJson(rslt.Payload);
                if (rslt2.Result != null)
                {
                    LogUtil.Logger.Info($"Response for HasSupportPage: {rslt2.Result}");

                    bool has_support_page = false;
                    bool.TryParse((string)rslt2.Result, out has_support_page);
                    if (has_support_page)
                    {
                        LogUtil.Logger.Info("SupportPage disable.");
                        hasSupportPage = false;
                    }
                    else
                    {
                        LogUtil.Logger.Info("SupportPage enable.");
                    }
                }
                else
                {
                    LogUtil.Logger.Info("HasSupportPage failed.");
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Info("InnerException: " + ex.Message);
            }

            return hasSupportPage;
        }

        /// <summary>
        /// A null Result or an exception keeps the true default, but a non-null Result that is not
        /// "true" in any letter case, such as "false" or "1", returns false because TryParse then
        /// yields false.
        /// </summary>
        public static bool IsSupportMachineFix()
        {
            bool isSupportMachineFix = true;
            try
            {
                Request contract = new Request();
                contract.Contract = "Utilities.DeviceFilter";
                contract.Command = "calc";
                contract.Payload = "{\"var\": \"HypothesisGroups.EnableMachineFix\"}";
                string request = contract.ToJson();
                RpcClient rpcClient = new RpcClient(HypergatewayClientId);
                string resp = rpcClient.MakeRequest(request, null, null);
                Response rslt = Response.FromJson(resp);
                DevFilterResponse rslt2 = Serialization<DevFilterResponse>.FromJson(rslt.Payload);
                if (rslt2.Result != null)
                {
                    LogUtil.Logger.Info($"Response for EnableMachineFix: {rslt2.Result}");

                    bool enabled = false;
                    bool.TryParse((string)rslt2.Result, out enabled);
                    if (enabled)
                    {
                        LogUtil.Logger.Info("MachineFix enable.");
                    }
                    else
                    {
                        LogUtil.Logger.Info("MachineFix disable.");
                        isSupportMachineFix = false;
                    }
                }
                else
                {
                    LogUtil.Logger.Info("MachineFix failed. Default enable");
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Info("InnerException: " + ex.Message);
            }

            return isSupportMachineFix;
        }
    }
}
