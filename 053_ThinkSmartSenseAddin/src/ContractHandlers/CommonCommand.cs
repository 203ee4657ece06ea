/*
 * Answers the capability request by probing the machine through one SmartSenseResponseAgent and
 * packing each result as a key/value Capability into a CapabilityResponse, which is serialized to
 * JSON as the Response payload. Keys come from the SmartSenseContractConstants singleton, so
 * callers see those constants' texts. Probes run in a fixed order: feature, backlight and HPD
 * capabilities first, then machine generation, DYTC version, driver and service state. Those last
 * three decide whether the remaining feature probes run at all. The handler reaches
 * RequestDispatcher through the GetCapabilityCommand delegate.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    public static class CommonCommand
    {
        public static Response CapabilityHandler(string payload, Action<Response> progressCallback = null)
        {
            // Created outside the try so the catch can still return it; on failure it carries only
            // ErrorCode 3, with no payload or description set here.
            Response addinResponse = new Response();
            try
            {
                SmartSenseResponseAgent agent = new SmartSenseResponseAgent();
                CapabilityResponse response = new CapabilityResponse();
                Capability FeatureCapability = new Capability();

                FeatureCapability.Key = SmartSenseContractConstants.Get.szSmartSenseFeature;
                FeatureCapability.Value = agent.GetSmartSenseCapability();
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szAutoKeyboardBacklightControl;
                FeatureCapability.Value = agent.GetKeyboardBacklightCapability();
                response.CapabilityList.Add(FeatureCapability);

                // Check the HPD capability for backward compatibility
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szHPDCapability;
                FeatureCapability.Value = agent.GetLegacyHPDCapability();
                response.CapabilityList.Add(FeatureCapability);

                int gen = agent.GetMachineGen();
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.String_MachineGen;
                // Numbers go over the wire as decimal strings, e.g. a generation of 7 becomes "7".
                FeatureCapability.Value = gen.ToString();
                response.CapabilityList.Add(FeatureCapability);

                int dytcVersion = agent.GetDYTCVersion();
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szDYTCVersion;
                FeatureCapability.Value = dytcVersion.ToString();
                response.CapabilityList.Add(FeatureCapability);

                // bool.ToString yields "True" or "False", so the driver and service flags are
                // reported in that capitalized form.
                bool bIsPMDriverInstalled = agent.GetPMDriverState();
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szIsPMDrvInstalled;
                FeatureCapability.Value = bIsPMDriverInstalled.ToString();
                response.CapabilityList.Add(FeatureCapability);

                // The EM driver is probed only when the PM driver is absent; with PM installed,
                // EMDrvInstalled is reported as "False" whatever the EM driver's state, and the
                // readiness check below needs just one of the two.
                bool bIsEMDriverInstalled = bIsPMDriverInstalled == false ? agent.GetEMDriverState() : false;
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szIsEMDrvInstalled;
                FeatureCapability.Value = bIsEMDriverInstalled.ToString();
                response.CapabilityList.Add(FeatureCapability);

                bool bIsITSSvcRunning = agent.GetITSSvcState();
                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szIsITSSvcRunning;
                FeatureCapability.Value = bIsITSSvcRunning.ToString();
                response.CapabilityList.Add(FeatureCapability);

                // Gate for every feature after this point: DYTC version at least 4, either driver,
                // and the ITS service running. Example: version 5, PM false, EM true, service
                // running gives true; version 3 with everything else present gives false.
                bool bAllReady = false;
                if ((dytcVersion >= 4) && (bIsPMDriverInstalled || bIsEMDriverInstalled) && bIsITSSvcRunning)
                    bAllReady = true;

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szCQL;
                // When not ready the feature probe is skipped entirely and the literal "False" is
                // sent, the same form bool.ToString produces, so callers read both cases alike.
                FeatureCapability.Value = bAllReady ? agent.GetCQLCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szTIO;
                FeatureCapability.Value = bAllReady ? agent.GetTIOCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szFHP;
                FeatureCapability.Value = bAllReady ? agent.GetFHPCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                // The key is the MMC prefix joined to a mode name, e.g. "MMC" + "Cool" gives
                // "MMCCool"; the arguments 1, 2 and 3 pair with Cool, Optimized and Performance in
                // that order.
                FeatureCapability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szCool;
                FeatureCapability.Value = bAllReady ? agent.GetMMCCapability(1).ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szOptimized;
                FeatureCapability.Value = bAllReady ? agent.GetMMCCapability(2).ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szPerformance;
                FeatureCapability.Value = bAllReady ? agent.GetMMCCapability(3).ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szAMT;
                FeatureCapability.Value = bAllReady ? agent.GetAMTCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szMWS;
                FeatureCapability.Value = bAllReady ? agent.GetMWSCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szDGPUOFF;
                FeatureCapability.Value = bAllReady ? agent.GetDGPUOFFCapability().ToString() : "False";
                response.CapabilityList.Add(FeatureCapability);

                FeatureCapability = new Capability();
                FeatureCapability.Key = SmartSenseContractConstants.Get.szPowerMode;
                // Unlike the flags above, this value is the agent's string used as is, and the
                // not-ready fallback is "0x00000000" rather than "False".
                FeatureCapability.Value = bAllReady ? agent.GetPowerModeCapability() : "0x00000000";
                response.CapabilityList.Add(FeatureCapability);

                // Payload and the "Success" description are set only after every probe has
                // returned; an exception in any probe skips both and discards the entries gathered
                // so far.
                addinResponse.Payload = response.ToJson();
                addinResponse.ErrorDesc = "Success";

            }
            catch (Exception)
            {
                // Any exception from the agent or from serialization lands here, so the caller
                // sees ErrorCode 3 and no payload.
                addinResponse.ErrorCode = 3;

            }
            return addinResponse;
        }

        /// <summary>
        /// Delegate field bound to CapabilityHandler; RequestDispatcher's map stores it under the
        /// Get-Capability command, so the handler's signature must stay compatible with
        /// RequestDispatcher.CommandHandler.
        /// </summary>
        public static readonly RequestDispatcher.CommandHandler GetCapabilityCommand = CapabilityHandler;
    }
}
