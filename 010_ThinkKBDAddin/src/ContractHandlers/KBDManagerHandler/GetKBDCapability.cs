/*
 * Builds the keyboard capability list as key/value string pairs and caches it, so repeated queries
 * skip probing. On a cache miss a fresh KbdCapabilityAgent is probed once with GetCapability.
 * Three fill steps then read its properties in a fixed order: top-row keys, keyboard-manager keys,
 * then the keyboard version, which therefore ends up last in the list. Some entries are left out
 * on ARM processors. Each fill step catches its own exceptions and returns false, but Handle
 * ignores those results, so a failing step leaves a partial list that is still cached and
 * returned.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.Entry.Utils;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.ContractHandlers.KBDManagerHandler
{
    class GetKBDCapability
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            // The cache key "GetCapability" is shared by this read and the write below. Changing
            // one without the other would make every call miss the cache and rebuild.
            CapabilityResponse capabilityList = MemoryCacheHelper.Get<CapabilityResponse>("GetCapability");
            if (capabilityList == null)
            {
                capabilityList = new CapabilityResponse();
                CapabilityList list = new CapabilityList();
                KbdCapabilityAgent kbdCapabilityAgent = new KbdCapabilityAgent();
                // The fill steps below only read properties of this agent, and they run after this
                // call.
                kbdCapabilityAgent.GetCapability();
                FillKBDTopRowCapabilities(ref list, ref kbdCapabilityAgent);
                FillKBDMgrCapabilities(ref list, ref kbdCapabilityAgent);
                GetKeyboardVersion(ref list, ref kbdCapabilityAgent);
                capabilityList.List = list;
                // The list is stored whole, including any partial list left by a failing fill
                // step. The log line that follows marks each rebuild with a timestamp.
                MemoryCacheHelper.Set("GetCapability", capabilityList, 1);
                LogUtil.Logger.Info("MemoryCacheHelper.Set-GetCapability:" + DateTime.Now.ToString());
            }

            //Craft C# data structure into JSON formate commandResponse
            return new Response { Type = ResponseType.Object, Payload = JsonConvert.SerializeObject(capabilityList), ErrorCode = 0, ErrorDesc = "Success" };
        }
        /// <summary>
        /// Appends the KeyboardVersion entry. The property is cast to int first, so the value is
        /// its numeric form; a version whose int is 2 becomes "2". Returns false if the cast or the
        /// add throws.
        /// </summary>
        private static bool GetKeyboardVersion(ref CapabilityList list, ref KbdCapabilityAgent capabilityAgent)
        {
            bool result = true;
            try
            {
                Capability kbdVersion = new Capability();
                kbdVersion.key = KBDManagerContractConstants.Get.KeyboardVersion;
                kbdVersion.value = Convert.ToString((int)capabilityAgent.KeyboardVersion);
                list.Items.Add(kbdVersion);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Adds FnLock on every architecture, and PrimaryFunction and FnStickKey only when the
        /// processor architecture is not "arm". FnLock goes in before the architecture check, so if
        /// that check throws, FnLock is kept and the other two are dropped.
        /// </summary>
        private static bool FillKBDTopRowCapabilities(ref CapabilityList list, ref KbdCapabilityAgent capabilityAgent)
        {
            bool result = true;
            try
            {
                Capability primeryFunctionCapability = new Capability();
                primeryFunctionCapability.key = KBDManagerContractConstants.Get.PrimaryFunction;
                primeryFunctionCapability.value = Convert.ToString(capabilityAgent.PrimaryFunction);


                Capability fnStickCapability = new Capability();
                fnStickCapability.key = KBDManagerContractConstants.Get.FnStickKey;
                fnStickCapability.value = Convert.ToString(capabilityAgent.FnSticky);

                Capability fnLockCapability = new Capability();
                fnLockCapability.key = KBDManagerContractConstants.Get.FnLock;
                fnLockCapability.value = Convert.ToString(capabilityAgent.FnLock);
                list.Items.Add(fnLockCapability);

                // InvariantCultureIgnoreCase equality matches "ARM" or "Arm" exactly, but not
                // "ARM64", which still gets both entries.
                if(!Evritra.VantageService.Utilities.DeviceInformation.Device.Processor.ProcessorArchitecture.Equals("arm", StringComparison.InvariantCultureIgnoreCase))
                {
                    list.Items.Add(primeryFunctionCapability);
                    list.Items.Add(fnStickCapability);
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Builds every entry first and appends them only afterwards, so an exception while reading
        /// an agent property adds none of this step's entries. Each value except flip display is
        /// logged as it is read.
        /// </summary>
        private static bool FillKBDMgrCapabilities(ref CapabilityList list, ref KbdCapabilityAgent capabilityAgent)
        {
            bool result = true;
            try
            {
                Capability userDefinedKeyCapability = new Capability();
                userDefinedKeyCapability.key = KBDManagerContractConstants.Get.UserDefinedKey;
                userDefinedKeyCapability.value = Convert.ToString(capabilityAgent.UserDefinedKey);

                Capability userDefinedFlipDisplayCapability = new Capability();
                userDefinedFlipDisplayCapability.key = KBDManagerContractConstants.Get.UserDefinedFlipDisplayCapability;
                userDefinedFlipDisplayCapability.value = Convert.ToString(capabilityAgent.FlipDisplay);

                Capability fnAsCtrlMapCapability = new Capability();
                fnAsCtrlMapCapability.key = KBDManagerContractConstants.Get.KeyboardMap;
                fnAsCtrlMapCapability.value = Convert.ToString(capabilityAgent.FnHiddenKey);
                LogUtil.Logger.Info("--fnAsCtrlCapability:" + fnAsCtrlMapCapability.value);

                Capability fnAsCtrlSwapCapability = new Capability();
                fnAsCtrlSwapCapability.key = KBDManagerContractConstants.Get.FnCtrlSwap;
                fnAsCtrlSwapCapability.value = Convert.ToString(capabilityAgent.FnCtrlSwap);
                LogUtil.Logger.Info("--fnAsCtrlCapability:" + fnAsCtrlSwapCapability.value);

                Capability fnAsCtrlCapability = new Capability();
                fnAsCtrlCapability.key = KBDManagerContractConstants.Get.FnAsCtrl;
                fnAsCtrlCapability.value = Convert.ToString(capabilityAgent.FnAsCtrl);
                LogUtil.Logger.Info("--fnAsCtrlCapability:" + fnAsCtrlCapability.value);

                Capability kbdBackLightCapablity = new Capability();
                kbdBackLightCapablity.key = KBDManagerContractConstants.Get.KbdHiddenKeyBackLight;
                kbdBackLightCapablity.value = Convert.ToString(capabilityAgent.KbdHiddenKeyBackLight);
                LogUtil.Logger.Info("--kbdBackLightCapablity:" + kbdBackLightCapablity.value);

                Capability kbdUSBCCapability = new Capability();
                kbdUSBCCapability.key = KBDManagerContractConstants.Get.KbdHiddenKeyUSBC;
                kbdUSBCCapability.value = Convert.ToString(capabilityAgent.KbdHiddenKeyUSBC);
                LogUtil.Logger.Info("--kbdUSBCCapability:" + kbdUSBCCapability.value);

                Capability kbdMagnifierCapablity = new Capability();
                kbdMagnifierCapablity.key = KBDManagerContractConstants.Get.KbdHiddenKeyMagnifier;
                kbdMagnifierCapablity.value = Convert.ToString(capabilityAgent.KbdHiddenKeyMagnifier);
                LogUtil.Logger.Info("--kbdMagnifierCapablity:" + kbdMagnifierCapablity.value);

                Capability kbdPrivacyFilterCapablity = new Capability();
                kbdPrivacyFilterCapablity.key = KBDManagerContractConstants.Get.KbdHiddenKeyPrivacyFilter;
                kbdPrivacyFilterCapablity.value = Convert.ToString(capabilityAgent.KbdHiddenKeyPrivacyFilter);
                LogUtil.Logger.Info("--kbdPrivacyFilterCapablity:" + kbdPrivacyFilterCapablity.value);

                Capability kbdPerformanceModeCapablity = new Capability();
                kbdPerformanceModeCapablity.key = KBDManagerContractConstants.Get.KbdHiddenKeyPerformanceMode;
                kbdPerformanceModeCapablity.value = Convert.ToString(capabilityAgent.KbdHiddenKeyPerformanceMode);
                LogUtil.Logger.Info("--kbdPerformanceModeCapablity:" + kbdPerformanceModeCapablity.value);

                Capability isCopilotKeyboard = new Capability();
                isCopilotKeyboard.key = KBDManagerContractConstants.Get.IsCopilotKeyboard;
                isCopilotKeyboard.value = Convert.ToString(capabilityAgent.IsCopilotKeyboard);
                LogUtil.Logger.Info("--isCopilotKeyboard:" + isCopilotKeyboard.value);

                Capability fnRCapability = new Capability();
                fnRCapability.key = KBDManagerContractConstants.Get.FnR;
                fnRCapability.value = Convert.ToString(capabilityAgent.FnR);
                LogUtil.Logger.Info("--fnRCapability:" + fnRCapability.value);

                // The append order here sets the order clients see, and it differs from the build
                // order above: UserDefinedKey, KeyboardMap, FnCtrlSwap, FnAsCtrl, backlight,
                // USB-C, FnR, flip display, magnifier, privacy filter, performance mode, copilot
                // flag.
                list.Items.Add(userDefinedKeyCapability);

                list.Items.Add(fnAsCtrlMapCapability);
                list.Items.Add(fnAsCtrlSwapCapability);
                list.Items.Add(fnAsCtrlCapability);
                list.Items.Add(kbdBackLightCapablity);
                list.Items.Add(kbdUSBCCapability);
                list.Items.Add(fnRCapability);
                list.Items.Add(userDefinedFlipDisplayCapability);
                // The same exact, case-insensitive "arm" test as the top-row step; in this step
                // only the magnifier entry depends on it.
                if (!Evritra.VantageService.Utilities.DeviceInformation.Device.Processor.ProcessorArchitecture.Equals("arm", StringComparison.InvariantCultureIgnoreCase))
                {
                    LogUtil.Logger.Info(
                        $"Device.Processor.ProcessorArchitecture-ARM: False");
                    list.Items.Add(kbdMagnifierCapablity);
                }
                list.Items.Add(kbdPrivacyFilterCapablity);
                list.Items.Add(kbdPerformanceModeCapablity);
                list.Items.Add(isCopilotKeyboard);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
