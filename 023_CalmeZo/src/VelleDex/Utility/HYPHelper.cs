/*
 * Reads three device-filter variables from a service over RPC and turns each into a bool. Every
 * method sends a Request with contract Utilities.DeviceFilter, command "calc" and a JSON payload
 * naming one HypothesisGroups variable. It decodes the Response, then its Payload as
 * DevFilterResponse, and parses Result as boolean text. The methods share no state and each
 * creates its own client. They differ in default: IsBaiyingSupport falls back to false, while the
 * other two fall back to true when the call fails or Result is null.
 */
using VelleDex.DevFilter;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace VelleDex.Utility
{
    public class HYPHelper
    {
        public static bool IsBaiyingSupport()
        {
            // Default false: an exception, a null Result, or text other than a boolean true all
            // yield false.
            bool support = false;

            try
            {
                // A new client is built on every call with the same identifier; nothing is cached
                // between calls or methods.
                var rpc = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                Request request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{\"var\": \"HypothesisGroups.ITDM_ShowSmartDiagnostic\"}"
                };

                string s = rpc.MakeRequest(request.ToJson(), null, null);
                Response r = Response.FromJson(s);
                DevFilterResponse Virtualexpert = Evritra.VantageService.Utilities.SerializeUtil.Serialization<DevFilterResponse>.FromJson(r.Payload);

                if (Virtualexpert.Result != null)
                {
                    LogUtil.Logger.Info($"Response for ITDM_ShowSmartDiagnostic: {Virtualexpert.Result}");
                    // bool.TryParse accepts "true" in any letter case; other text sets t to false.
                    // The cast throws if Result is not a string, which the catch absorbs.
                    bool.TryParse((string)Virtualexpert.Result, out var t);
                    support = t;
                }
            }
            catch (Exception e)
            {
                // After a failure support keeps its false default.
                LogUtil.Logger.Warn("InnerException: " + e.Message);
            }
            LogUtil.Logger.Info($"IsBaiyingSupport result {support}");

            return support;
        }

        public static bool HasSupportPage()
        {
            // Defaults to true, so a failed call or a null Result leaves the page available.
            bool hasSupportPage = true;
            try
            {
                var rpc = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                Request request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{\"var\": \"HypothesisGroups.VirtualExpert\"}"
                };
                string s = rpc.MakeRequest(request.ToJson(), null, null);
                Response r = Response.FromJson(s);
                DevFilterResponse Virtualexpert = SerializeUtil.Serialization<DevFilterResponse>.FromJson(r.Payload);
                if (Virtualexpert.Result != null)
                {
                    LogUtil.Logger.Info($"Response for HasSupportPage: {Virtualexpert.Result}");
                    bool Disable = false;
                    // A parsed true here turns the page off, inverting Result; "false" or
                    // unparseable text keeps the page on.
                    bool.TryParse((string)Virtualexpert.Result, out Disable);
                    if(Disable)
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
            catch (Exception e)
            { 
                // An exception keeps the default of true.
                LogUtil.Logger.Info("InnerException: " + e.Message);
            }

            return hasSupportPage;
        }

        public static bool IsSupportMachineFix()
        {
            // Defaults to true, so a failed call or a null Result leaves machine fix enabled.
            bool supportMachineFix = true;
            try
            {
                var rpc = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                Request request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{\"var\": \"HypothesisGroups.EnableMachineFix\"}"
                };
                string s = rpc.MakeRequest(request.ToJson(), null, null);
                Response r = Response.FromJson(s);
                DevFilterResponse Virtualexpert = SerializeUtil.Serialization<DevFilterResponse>.FromJson(r.Payload);
                if (Virtualexpert.Result != null) 
                {
                    LogUtil.Logger.Info($"Response for EnableMachineFix: {Virtualexpert.Result}");
                    bool Disable = false;
                    // Here a parsed true keeps the feature on, while "false" or any text
                    // bool.TryParse rejects switches it off.
                    bool.TryParse((string)Virtualexpert.Result, out Disable);
                    if (Disable)
                    {
                        LogUtil.Logger.Info("MachineFix enable.");
                    }
                    else
                    {
                        LogUtil.Logger.Info("MachineFix disable.");
                        supportMachineFix = false;
                    }
                }
                else
                {
                    LogUtil.Logger.Info("MachineFix failed. Default enable");
                }
            }
            catch (Exception e) 
            {
                // An exception keeps the default of true.
                LogUtil.Logger.Info("InnerException: " + e.Message);
            }

            return supportMachineFix;
        }
    }
}
