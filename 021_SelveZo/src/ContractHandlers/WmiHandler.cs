/*
 * Provides static request handlers that each take a JSON payload and return a Response built by
 * HandlerUtils.MakeCommonReponse from a result object serialized to JSON. Most handlers delegate
 * to one shared WmiAgent, and some deserialize the payload into a request type first. GPU mode has
 * two paths. The SMB path asks the agent, while the consumer path stores the mode as a DWORD under
 * a fixed per-user registry key through RegistryHelper. GetGPUMode and SetGPUMode route to the SMB
 * path, and none of the handlers invokes progressCallback.
 */
using SelveZo.PayloadTypes;
using SelveZo.WMI;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;

namespace SelveZo.ContractHandlers
{
    public static class WmiHandler
    {
        /// <summary>
        /// Built once at type initialization and shared by every handler; it is the class's only
        /// mutable dependency.
        /// </summary>
        static readonly WmiAgent _wmiAgent = new WmiAgent(new WmiProvider());

        /// <summary>
        /// RegistryHelper splits this at its first backslash: the hive is current-user, and the
        /// rest is the subkey, created on first write.
        /// </summary>
        static readonly string consumerGPUKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\SelveZo\GPU";

        static readonly string iGPUStatusItem = @"Vantage_iGPUStatus";

        public static Response GetIOControl(string payload, Action<Response> progressCallback = null)
        {
            var items = _wmiAgent.GetIOControlItems();
            IOControlResponse resp = new IOControlResponse()
            {
                IOControlItems = items
            };
            return HandlerUtils.MakeCommonReponse(resp.ToJson());
        }

        public static Response SetIOControl(string payload, Action<Response> progressCallback = null)
        {
            IOControlRequest req = Evritra.VantageService.Utilities.SerializeUtil.Serialization<IOControlRequest>.FromJson(payload);
            bool ret = _wmiAgent.SetIOControlItem(req);
            // The agent's bool is reported alone in a BiosProcResponse.
            BiosProcResponse resp = new BiosProcResponse()
            {
                Result = ret
            };
            return HandlerUtils.MakeCommonReponse(resp.ToJson());
        }

        public static Response GetBiosCapability(string payload, Action<Response> progressCallback = null)
        {
            // If the agent returns null, the ?. passes null to MakeCommonReponse instead of
            // throwing here.
            return HandlerUtils.MakeCommonReponse(_wmiAgent.GetBiosCapability()?.ToJson());

        }

        public static void NotifyDGPUStatus(uint status)
        {
            _wmiAgent.NotifyDGPUStatus(status);
        }

        public static Response SetSuperBoost(string payload, Action<Response> progressCallback = null)
        {
            BiosSettings iGpuSettings = Evritra.VantageService.Utilities.SerializeUtil.Serialization<BiosSettings>.FromJson(payload);
            return HandlerUtils.MakeCommonReponse(_wmiAgent.SetSuperBoost(iGpuSettings)?.ToJson());
        }

        public static Response GetSuperBoost(string payload, Action<Response> progressCallback = null)
        {
            return HandlerUtils.MakeCommonReponse(_wmiAgent.GetSuperBoost()?.ToJson());
        }

        public static Response GetFnCtrlSwap(string payload, Action<Response> progressCallback = null)
        {
            return HandlerUtils.MakeCommonReponse(_wmiAgent.GetFnCtrlSwap()?.ToJson());
        }

        public static Response SetFnCtrlSwap(string payload, Action<Response> progressCallback = null)
        {
            BiosSettings iGpuSettings = Evritra.VantageService.Utilities.SerializeUtil.Serialization<BiosSettings>.FromJson(payload);

            return HandlerUtils.MakeCommonReponse(_wmiAgent.SetFnCtrlSwap(iGpuSettings)?.ToJson());
        }

        public static Response GetDDSCapbility(string payload, Action<Response> progressCallback = null)
        {
            // No hardware query happens here, and the payload is ignored; the response is a new
            // DDSCapbilityData with its default values.
            DDSCapbilityData data = new DDSCapbilityData();
            return HandlerUtils.MakeCommonReponse(data.ToJson());
        }

        public static Response SetShowDDS(string payload, Action<Response> progressCallback = null)
        {
            // The raw payload goes to GPUInfoHandler without being deserialized here.
            bool ret = GPUInfoHandler.SetShowDDS(payload);

            ShowDDSData result = new ShowDDSData()
            {
                Result = ret
            };
            return HandlerUtils.MakeCommonReponse(result.ToJson());
        }

        public static Response GetAdvancedGPUCapbility(string payload, Action<Response> progressCallback = null)
        {
            AdvancedGPUCapbilityData capbilityData = new AdvancedGPUCapbilityData();
            // The agent fills the object through the ref parameter before it is serialized.
            _wmiAgent.AdvancedGPUCapbility(ref capbilityData);
            return HandlerUtils.MakeCommonReponse(capbilityData.ToJson());
        }

        public static Response GetAdvancedGPUMode(string payload, Action<Response> progressCallback = null)
        {
            var advancedGPUMode = _wmiAgent.GetAdvancedGPUMode();
            AdvancedGPUModeStatusData modeStatus = new AdvancedGPUModeStatusData()
            {
                GpuMode = advancedGPUMode
            };
            return HandlerUtils.MakeCommonReponse(modeStatus.ToJson());
        }

        public static Response SetAdvancedGPUMode(string payload, Action<Response> progressCallback = null)
        {
            AdvancedGPUModeStatusData status = Evritra.VantageService.Utilities.SerializeUtil.Serialization<AdvancedGPUModeStatusData>.FromJson(payload);
            bool ret = _wmiAgent.SetAdvancedGPUMode(status);

            AdvancedGPUModeSetResponse res = new AdvancedGPUModeSetResponse()
            {
                Result = ret
            };

            return HandlerUtils.MakeCommonReponse(res.ToJson());

        }

        /// <summary>
        /// Always the SMB variant; the consumer handlers run only when called directly.
        /// </summary>
        public static Response GetGPUMode(string payload, Action<Response> progressCallback = null)
        {
            return GetGPUModeSMB(payload, progressCallback);
        }

        public static Response SetGPUMode(string payload, Action<Response> progressCallback = null)
        {
            return SetGPUModeSMB(payload, progressCallback);
        }

        public static Response GetGPUModeConsumer(string payload, Action<Response> progressCallback = null)
        {
            int status = RegistryHelper.ReadRegistryDWordValue(consumerGPUKey, iGPUStatusItem);
            // Any negative result, including a missing key, triggers one second read with the same
            // arguments. If that also fails, -1 is cast to GPUModeStatus and reported as that
            // number.
            if (status < 0)
            {
                status = RegistryHelper.ReadRegistryDWordValue(consumerGPUKey, iGPUStatusItem);
            }

            GPUModeStatusData modeStatus = new GPUModeStatusData()
            {
                IGPUMode = (GPUModeStatus)status
            };
            return HandlerUtils.MakeCommonReponse(modeStatus.ToJson());
        }

        public static Response SetGPUModeConsumer(string payload, Action<Response> progressCallback = null)
        {
            GPUModeStatusData status = Evritra.VantageService.Utilities.SerializeUtil.Serialization<GPUModeStatusData>.FromJson(payload);
            bool ret = false;
            var procCache = new List<ProcessItem>();
            // Response defaults are Result false and the same list instance as procCache, so
            // entries added to procCache later appear in ProcessList without reassignment.
            GPUModeSetData modeSetData = new GPUModeSetData()
            {
                Result = ret,
                ProcessList = procCache
            };

            // A payload that deserializes to null yields Result false and an empty list.
            if (status == null)
            {
                return HandlerUtils.MakeCommonReponse(modeSetData.ToJson());
            }

            if(status.IGPUMode == GPUModeStatus.IGPUOnlyMode)
            {
                // Switching to iGPU-only is gated on processes. procCache goes to GPUProcessInfo,
                // and the mode is written only if the list is still empty afterwards. Any entries
                // left block the switch and are returned with Result false.
                GPUInfoHandler.GPUProcessInfo(procCache);
                if (procCache?.Count == 0)
                {
                    ret = RegistryHelper.WriteRegistryDWordValue(consumerGPUKey, iGPUStatusItem, (int)status.IGPUMode);
                    modeSetData.Result = ret;
                }
            }
            else
            {
                // Every other mode is written without checking processes.
                ret = RegistryHelper.WriteRegistryDWordValue(consumerGPUKey, iGPUStatusItem, (int)status.IGPUMode);
                modeSetData.Result = ret;
            }

            return HandlerUtils.MakeCommonReponse(modeSetData.ToJson());
        }

        public static Response GetGPUModeSMB(string payload, Action<Response> progressCallback = null)
        {
            var gpuMode = _wmiAgent.GetGPUMode();
            GPUModeStatusData modeStatus = new GPUModeStatusData()
            {
                IGPUMode = gpuMode
            };
            return HandlerUtils.MakeCommonReponse(modeStatus.ToJson());
        }

        public static Response SetGPUModeSMB(string payload, Action<Response> progressCallback = null)
        {
            GPUModeStatusData status = Evritra.VantageService.Utilities.SerializeUtil.Serialization<GPUModeStatusData>.FromJson(payload);
            var procCache = new List<ProcessItem>();
            // The agent gets the list to fill alongside deciding the result, so both come back in
            // the response.
            bool ret = _wmiAgent.SetGPUMode(status, procCache);
            GPUModeSetData modeSetData = new GPUModeSetData()
            {
                Result = ret,
                ProcessList = procCache
            };
            return HandlerUtils.MakeCommonReponse(modeSetData.ToJson());
        }
        public static Response CheckBiosPasswordSet(string payload, Action<Response> progressCallback = null)
        {
            // A null result from the agent reaches MakeCommonReponse as null through ?.
            return HandlerUtils.MakeCommonReponse(_wmiAgent.CheckBiosPasswordSet()?.ToJson());
        }

    }
}
