/*
 * Answers capability, get-state and set-state requests for the audio profile feature, and returns
 * each answer as a JSON response marked Success. Hardware is reached in two ways: text commands
 * such as "<iface> get" or "<iface> set 1" passed to DolbyEntry.Entry, and PCEE3S mode calls on
 * the boards that DolbyCoreHelper detects, which need a 64-bit OS. When IsDolbyPowerSupported2 is
 * false, the on/off state lives under REG_DOLBY_CACHE in the current user's 64-bit registry view.
 * SetAudioProfileState writes IsEnableDolby there before a background EnableDolby runs, and
 * IsDolbyPoweredOn refreshes IsDolbyPowerOn, which GetAudioProfileState reads first so it can
 * answer quickly. Profile numbers become names through DolbyRuntimeDefs maps keyed "EQSPKR;<n>",
 * and "DS1;0" stands for off.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System.Security.Cryptography;
using Evritra.VantageService.Utilities.SerializeUtil;
using MultimediaAddin.PayloadTypes;
using Evritra.VantageService.Utilities;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby;
using MultimediaAddin.PayloadTypes.Dolby;

namespace MultimediaAddin.ContractHandlers.Dolby.DolbyAudio
{
    class DolbyControl
    {
        /// <summary>
        /// Created on first access under SynObject, so concurrent first calls still share one
        /// object; every later read also takes the lock.
        /// </summary>
        public static DolbyControl Instance
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ?? (_instance = new DolbyControl());
                }
            }

        }

        #region Local parameter
        // registry storage profile state
        private String REG_DOLBY_CACHE = "Software\\Evritra\\VantageService\\AddinData\\EvritraMultimediaPlugins\\DolbyCache";
        private static DolbyControl _instance = null;
        private static readonly object SynObject = new object();
        #endregion

        #region constructor
        /// <summary>
        /// Private, so Instance is the only way to obtain the object; construction touches no
        /// hardware.
        /// </summary>
        private DolbyControl()
        {
        }

        #endregion

        /// <summary>
        /// Sends "&lt;iface&gt; get" in the "audio" category. A reply of either 0 or 1 counts as
        /// the interface being present, and any other code, such as 255, means absent. The bool is
        /// returned as a string, which IsDolbyPowerSupported2 compares with "True".
        /// </summary>
        private String QueryCapabilityDispatch(String audioInterface)
        {
            int result = DolbyEntry.Entry("audio", audioInterface + " get");

            return DolbyHelper.BoolStr((result == 0) || (result == 1));
        }

        /// <summary>
        /// Returns the raw code of "&lt;iface&gt; get". Callers read 1 as on and decide other
        /// values themselves, so error codes pass through unchanged.
        /// </summary>
        private int QueryAudioDispatch(String audioInterface)
        {
            int result = DolbyEntry.Entry("audio", audioInterface + " get");

            return result;
        }

        /// <summary>
        /// Builds "&lt;iface&gt; set &lt;value&gt;", for example "&lt;iface&gt; set 1". The return
        /// code is handed back and can become a response's ErrorCode.
        /// </summary>
        private int SetAudioDispatch(String audioInterface, String value)
        {
            int result = DolbyEntry.Entry("audio", audioInterface + " set " + value);

            return result;
        }

        /// <summary>
        /// Gives a three-way answer. The "dps" query decides when it returns 1 (true) or 0 (false).
        /// Any other code leaves the question open, and then the presence of a CLSID key under
        /// HKEY_CLASSES_ROOT decides.
        /// </summary>
        private bool IsDolbyDAXSupported()
        {
            bool bResult = false;
            int isDax2Supported = QueryAudioDispatch("dps");

            if (isDax2Supported == 1)
                bResult = true;
            else if (isDax2Supported == 0)
                bResult = false;
            else
            {
                // On a 64-bit OS the 64-bit registry view is used, so a 32-bit process still sees
                // the 64-bit class registrations.
                if (RegistryAccess.IsKeyExists(RegistryHive.ClassesRoot, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default, @"CLSID\{6A28A945-790C-4B68-B0F4-34EEB1626EE3}"))
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Only an exact 1 from "db get" counts; both 0 and error codes give false. This result
        /// gates the whole state read in GetAudioProfileState.
        /// </summary>
        private bool IsDolbySupported()
        {
            bool bResult = false;
            int isSupported = QueryAudioDispatch("db");

            if (isSupported == 1)
            {
				bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Detection rests only on the CLSID key existing, with no device query. GetCapability
        /// reports the result as IsDolbyRealtek.
        /// </summary>
        private bool IsPCEE3SRealtekSupported()
        {
            bool bResult = false;

            // the following registry only exist on Realtek board
            if (RegistryAccess.IsKeyExists(RegistryHive.ClassesRoot, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default, @"CLSID\{E0760680-E3E3-41A6-A5BE-275F5C21BDD9}"))
            {
                    bResult = true;
            }
            
            return bResult;
        }

        /// <summary>
        /// Uses the same key-presence test and is reported as IsDolbyConexant. EnableDolby and
        /// IsDolbyPoweredOn do not call these two methods; they use DolbyCoreHelper's own
        /// detection.
        /// </summary>
        private bool IsPCEE3SConexantSupported()
        {
            bool bResult = false;

            // the following registry only exist on conexant board, do not rely on OEM flag to determin whether the conexant or realtek
            // in case, if there is OEM problem
            if (RegistryAccess.IsKeyExists(RegistryHive.ClassesRoot, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default, @"CLSID\{81C1B3D1-BAE2-43FB-987D-D7C7DF1F1739}"))
            {
                    bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Resolves the "IsDolbyPower" capability to its interface name and asks whether that
        /// interface answers a get. Any exception, including a failed lookup, leaves false. True
        /// selects the direct-command path in GetAudioProfileState and SetAudioProfileState; false
        /// selects the PCEE3S registry path.
        /// </summary>
        private bool IsDolbyPowerSupported2()
        {
            bool bResult = false;

            try
            {
                string interfaceString = AudioProfileCapabilityList.CapabilityToInterface["IsDolbyPower"];

                if (DolbyHelper.StrCompareEqual(QueryCapabilityDispatch(interfaceString), "True"))
                {
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
            }

            return bResult;
        }

        /// <summary>
        /// Reads the live power state through the same interface. Only 1 means on, so an error code
        /// or an exception reports off.
        /// </summary>
        private bool IsDolbyPoweredOn2()
        {
            bool bResult = false;

            try
            {
                String interfaceString = AudioProfileCapabilityList.CapabilityToInterface["IsDolbyPower"];

                int isDolbyPowerOn = QueryAudioDispatch(interfaceString);

                if (isDolbyPowerOn == 1)
                {
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
            }

            return bResult;
        }

        /// <summary>
        /// Starts from true, so a machine where neither board is detected is reported as on; that
        /// includes any 32-bit OS, where detection is skipped. Realtek is checked first, and mode 0
        /// there means off; on Conexant, mode 1 means off. The result is always written to
        /// IsDolbyPowerOn, and that is how GetAudioProfileState's background refresh feeds its next
        /// call.
        /// </summary>
        private bool IsDolbyPoweredOn()
        {
            bool bResult = true;
            bool bRealtek = false, bConexant = false;
            int pcee3sMode;

            if (System.Environment.Is64BitOperatingSystem)
            {
                // The null-conditional call leaves both flags false when no helper instance
                // exists, so the direct Instance calls below are only reached after detection has
                // run.
                DolbyCoreHelper.Instance?.IsRealtekAndConexantSupported64(ref bRealtek, ref bConexant);
            }

            if ((bRealtek || bConexant))
            {
                if (bRealtek)
                {
                    if (System.Environment.Is64BitOperatingSystem)
                    {
                        pcee3sMode = DolbyCoreHelper.Instance.GetPcee3sCurrentMode64();
                        if (pcee3sMode == 0)
                        {
                            bResult = false;
                        }
                    }
                }
                else if (bConexant)
                {
                    if (System.Environment.Is64BitOperatingSystem)
                    {
                        pcee3sMode = DolbyCoreHelper.Instance.GetPcee3sCurrentModeApartment64();
                        if (pcee3sMode == 1) //Conexant original:normal
                        {
                            bResult = false;
                        }
                    }
                }
            }

            RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
 
            RegistryKey registryKey_Dolby = registry64.CreateSubKey(REG_DOLBY_CACHE);

            if (registryKey_Dolby != null)
            {
                // The bool is stored as a DWord of 1 or 0, and GetAudioProfileState reads it back
                // with Convert.ToBoolean.
                registryKey_Dolby.SetValue("IsDolbyPowerOn", bResult, RegistryValueKind.DWord);
                registryKey_Dolby.Close();
            }

            return bResult;
        }

        /// <summary>
        /// Writes "1" or "0" to the power interface. Returns the device's own code, or 255 when the
        /// lookup or the call throws.
        /// </summary>
        private int EnableDolby2(bool state)
        {
            int result = 255;
            try
            {
                string interfaceString = AudioProfileCapabilityList.CapabilityToInterface["IsDolbyPower"];

                result = SetAudioDispatch(interfaceString, (state ? "1" : "0"));
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
            }

            return result;
        }

        /// <summary>
        /// Runs on a background thread that SetAudioProfileState starts after it has already saved
        /// the requested state as IsEnableDolby. Returns 255 when nothing was sent: on a 32-bit OS,
        /// when neither board is found, or when the request has been superseded.
        /// </summary>
        private int EnableDolby(bool state)
        {
            int result = 255;

            bool bRealtek = false, bConexant = false;
            // This is only an initial value; each board branch picks its own pair of profile
            // numbers.
            int modeIndex = DolbyRuntimeDefs.Pcee3sProfileNumber["Cinema"];

            if (System.Environment.Is64BitOperatingSystem)
            {
                DolbyCoreHelper.Instance?.IsRealtekAndConexantSupported64(ref bRealtek, ref bConexant);
            }

            //while toggle the dolby switch too fast, sometimes gui dolby switch will be auto off
            //mode switch will be executed when the switch is change to the opposite
            RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            RegistryKey registryKey_Dolby = registry64.CreateSubKey(REG_DOLBY_CACHE);

            if (registryKey_Dolby != null)
            {
                object objEnableDolby = registryKey_Dolby.GetValue("IsEnableDolby");
                // A missing value skips the check below, so the mode is still switched.
                if (objEnableDolby != null)
                {
                    bool bDolbyStore = Convert.ToBoolean(objEnableDolby);
                    // If the cached IsEnableDolby no longer equals state, a newer toggle has
                    // overwritten it, so this thread does nothing. For example, after on and then
                    // off in quick succession, the first thread (state true) reads false and
                    // returns 255, and the second thread sets the mode.
                    if (bDolbyStore != state)
                        return result;
                }
            }

            if ((bRealtek || bConexant))
            {
                if (bRealtek)
                {
                    // On Realtek, on selects the Cinema profile and off selects the Off profile,
                    // applied through SetPcee3sCurrentMode64.
                    modeIndex = state ? DolbyRuntimeDefs.Pcee3sProfileNumber["Cinema"]: DolbyRuntimeDefs.Pcee3sProfileNumber["Off"];

                    if (System.Environment.Is64BitOperatingSystem)
                    {
                        result = DolbyCoreHelper.Instance.SetPcee3sCurrentMode64(modeIndex);
                    }
                }
                else if (bConexant)
                {
                    // The Conexant branch uses no Off entry: off selects Normal (Conexant),
                    // applied through SetPcee3sCurrentModeApartment64.
                    modeIndex = state ? DolbyRuntimeDefs.Pcee3sProfileNumber["Cinema"] : DolbyRuntimeDefs.Pcee3sProfileNumber["Normal (Conexant)"];

                    if (System.Environment.Is64BitOperatingSystem)
                    {
                        result = DolbyCoreHelper.Instance.SetPcee3sCurrentModeApartment64(modeIndex);
                    }
                }
            }

           
            return result;
        }

        /// <summary>
        /// Builds one CapabilityList of key/value pairs from hardware probes. The probes run in
        /// order, and an exception stops the remaining adds, but the response is still Success and
        /// holds whatever was added before the failure.
        /// </summary>
        public Response GetCapability(string request, Action<Response> reportProgress)
        {
            CapabilityResponse capabilityResponse = new CapabilityResponse();

            try
            {
                
                capabilityResponse.CapabilityList.Add(new CapabilityList());
                bool bDAX = IsDolbyDAXSupported();
                // The first access here creates the DolbyHSAControl singleton, which starts its
                // monitor and callback threads. GetSKU returns false when that client did not
                // initialize.
                bool bHSA = DolbyHSAControl.Instance.GetSKU();
                LogUtil.Logger.Info($"Old: Support DAX2: {bDAX}, DynamicSupported: {bHSA}");
                bool bRealtekPCEE = false;
                bool bConexantPCEE = false;
                bool bExeAudioProfile = false;
                bool bAudioProfile = false;

                bRealtekPCEE = IsPCEE3SRealtekSupported();
                bConexantPCEE = IsPCEE3SConexantSupported();
                LogUtil.Logger.Info("Old:realtek PCEE: " + bRealtekPCEE.ToString() + " conexant PCEE: " + bConexantPCEE.ToString());

                capabilityResponse.CapabilityList[0].Capability.Add(new PayloadTypes.Capability { Key = "IsDolbyDAX", Value = DolbyHelper.BoolStr(bDAX) });

                bExeAudioProfile = IsDolbyPowerSupported2();
                LogUtil.Logger.Info("Old: use exe to enable/disable dolby: " + bExeAudioProfile.ToString());
                capabilityResponse.CapabilityList[0].Capability.Add(new Capability { Key = "IsDolbyPower", Value = DolbyHelper.BoolStr(bExeAudioProfile) });

                capabilityResponse.CapabilityList[0].Capability.Add(new Capability { Key = "IsDolbyRealtek", Value = DolbyHelper.BoolStr(bRealtekPCEE) });
                capabilityResponse.CapabilityList[0].Capability.Add(new Capability { Key = "IsDolbyConexant", Value = DolbyHelper.BoolStr(bConexantPCEE) });

                bAudioProfile = IsDolbySupported();
                capabilityResponse.CapabilityList[0].Capability.Add(new PayloadTypes.Capability { Key = "AudioProfileFeatureSupported", Value = DolbyHelper.BoolStr(bAudioProfile) });
                // Both keys carry the same IsDolbySupported result, and IsMaxwaveAudioProfile
                // below is fixed at "False".
                capabilityResponse.CapabilityList[0].Capability.Add(new PayloadTypes.Capability { Key = "IsDolbyAudioProfile", Value = DolbyHelper.BoolStr(bAudioProfile) });
                capabilityResponse.CapabilityList[0].Capability.Add(new PayloadTypes.Capability { Key = "IsMaxwaveAudioProfile", Value = "False" });
                // Dynamic is listed only when both the DAX probe and the HSA SKU are true. For
                // example, bDAX true with bHSA false gives the five-entry list.
                capabilityResponse.CapabilityList[0].Capability.Add(new PayloadTypes.Capability { Key = "AudioProfilesSupported", Value = (bDAX && bHSA) ? "Dynamic,Music,Movie,Games,Voip,Personalize" : "Music,Movie,Games,Voip,Personalize" });
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
                LogUtil.Logger.Info("GetCapability: " + threadInfo);
            }
            return DolbyHelper.GenerateResponse(capabilityResponse.ToJson(), ResponseType.Success);
        }

        /// <summary>
        /// Produces two settings: IsAudioProfileEnabled ("True", "False" or "NoCapability") and
        /// CurrentAudioProfile (a friendly name, or "255" when unsupported). An exception, such as
        /// a profile number missing from the name map, leaves the setting list empty, but the
        /// response is still Success.
        /// </summary>
        private Response GetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            DolbySettingsResponse settingsResponse = new DolbySettingsResponse();
            #region

            try
            {
                settingsResponse.SettingList.Add(new SettingList());

                string iface = AudioProfileCapabilityList.CapabilityToInterface["IsDolbyAudioProfile"];
                int result = 255;

                // This is the default when IsDolbySupported is false: result 255 gives the profile
                // text "255" together with "NoCapability".
                string profileNameStr = result.ToString();
                string isEnableDolby = "NoCapability";

                if (IsDolbySupported())
                {
                    if (IsDolbyPowerSupported2())
                    {
                        //DAX2
                        if (!IsDolbyPoweredOn2())
                        {
                            // Off is always shown as the friendly name of "DS1;0", never as the
                            // last active profile.
                            profileNameStr = "DS1" + ";" + (0).ToString();
                            profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                            isEnableDolby = "False";
                        }
                        else
                        {
                            result = QueryAudioDispatch(AudioProfileCapabilityList.ProfileToInterface["CurrentAudioProfile"]);

                            // The live profile number forms the map key; for example, a reply of 2
                            // looks up "EQSPKR;2".
                            profileNameStr = "EQSPKR" + ";" + (result).ToString();
                            profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                            isEnableDolby = "True";
                        }
                    }
                    else
                    {
                        //PCEE3S mode 
                        bool IsEnableDolby = true;
                        // IsEnableDolby holds the user's switch as last set, and IsDolbyOn holds
                        // the cached hardware state. When the values are absent the defaults are
                        // switch on and hardware off, which forces the synchronous check below.
                        bool IsDolbyOn = false;

                        //The registery value is updated when calling the IsDolbyPowerOn() code.
                        //So if IsEnableDolby is true read the registery for IsDolbyPowerOn
                        // If the IsEnableDolby is false, there is no need to read the IsDolbyPowerOn
                        {

                            RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                            RegistryKey registryKey_Dolby = registry64.CreateSubKey(REG_DOLBY_CACHE);

                            if (registryKey_Dolby != null)
                            {
                                object objIsDolbyOn = registryKey_Dolby.GetValue("IsDolbyPowerOn");
                                object objEnableDolby = registryKey_Dolby.GetValue("IsEnableDolby");
                                registryKey_Dolby.Close();
                                IsEnableDolby = (objEnableDolby == null) ? true : Convert.ToBoolean(objEnableDolby);
                                IsDolbyOn = (objIsDolbyOn == null) ? false : Convert.ToBoolean(objIsDolbyOn);
                            }
                        }
                        // When the switch is off, the answer is off and the hardware is not
                        // touched.
                        if (!IsEnableDolby)
                        {
                            profileNameStr = "DS1" + ";" + (0).ToString();
                            profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                            isEnableDolby = "False";
                        }
                        else
                        {

                            //Switch is on , there is additional check for IsDolbyPowerOn

                            // we read from reg here
                            if (IsDolbyOn)
                            {
                                // The cache says on, so this call answers at once from the live
                                // profile. A background thread then refreshes the cache, so a
                                // change made elsewhere shows up on the next call without slowing
                                // this one.
                                result = QueryAudioDispatch(AudioProfileCapabilityList.ProfileToInterface["CurrentAudioProfile"]);

                                profileNameStr = "EQSPKR" + ";" + (result).ToString();
                                profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                                isEnableDolby = "True";

                                // we update here
                                Thread t_dolby = new Thread(() => IsDolbyPoweredOn());
                                t_dolby.Start();
                            }
                            else
                            {
                                //update here
                                if (!IsDolbyPoweredOn())
                                {
                                    // Reached when the synchronous IsDolbyPoweredOn check reports
                                    // off. That check also rewrites the cache, so once it reports
                                    // on, later calls take the fast path above.
                                    profileNameStr = "DS1" + ";" + (0).ToString();
                                    profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                                    isEnableDolby = "False";
                                }
                                else
                                {
                                    result = QueryAudioDispatch(AudioProfileCapabilityList.ProfileToInterface["CurrentAudioProfile"]);

                                    profileNameStr = "EQSPKR" + ";" + (result).ToString();
                                    profileNameStr = DolbyRuntimeDefs.ProfileFriendlyName[profileNameStr];
                                    isEnableDolby = "True";
                                }
                            }
                        }
                    }
                }

                settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "IsAudioProfileEnabled", Value = isEnableDolby });
                settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = profileNameStr });
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
                LogUtil.Logger.Info("GetDolbyProfileState: " + ex.Message);
            }
            #endregion
            return DolbyHelper.GenerateResponse(settingsResponse.ToJson(), ResponseType.Success);
        }

        /// <summary>
        /// Public entry for the get request; it forwards the request unchanged.
        /// </summary>
        public Response GetAudioProfileStateSelect(string payload, Action<Response> reportProgress)
        {
            return GetAudioProfileState(payload, reportProgress);
        }
        
        /// <summary>
        /// Applies each key of the first SettingList in order, then reads the state back. Nothing
        /// is added when the payload is null or holds no settings, so the response carries an empty
        /// list. ErrorCode holds the code of the last setting that assigned result. It stays 255
        /// when none did, for example a PCEE3S switch change alone, whose outcome is produced later
        /// on its own thread.
        /// </summary>
        private Response SetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            DolbySettingsResponse settingsResponse = new DolbySettingsResponse();
            #region

            int result = 255;
            string isDolbyEnabled = "";
            string currentAudioProfile = "";

            try
            {
                DolbySettingsRequest request = Serialization<DolbySettingsRequest>.FromJson(payload);
                settingsResponse.SettingList.Add(new SettingList());

                if (request != null && request.SettingList.Count > 0 && request.SettingList[0].Setting.Count > 0)
                {
                    
                    for (int i = 0; i < request.SettingList[0].Setting.Count; ++i)
                    {
                        string key = request.SettingList[0].Setting[i].Key;
                        string value = request.SettingList[0].Setting[i].Value;

                        // A failing setting is dropped so the remaining settings still run;
                        // examples are a value Convert.ToBoolean cannot parse or a name missing
                        // from the profile map.
                        try
                        {
                            if (DolbyHelper.StrCompareEqual(key, "IsAudioProfileEnabled"))
                            {
                                // The direct path runs synchronously, and its code becomes result.
                                if (IsDolbyPowerSupported2())
                                {
                                    // DAX2
                                    result = EnableDolby2(Convert.ToBoolean(value));
                                }
                                else
                                {
                                    // For PCEE3S, store the the setting into registry, with this it ensures that we alsways maintain our setting even if the C# code has not run. 
                                    RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                                    RegistryKey registryKey_Dolby = registry64.CreateSubKey(REG_DOLBY_CACHE);
                                    if (registryKey_Dolby != null)
                                    {
                                        // This write must happen before the thread starts.
                                        // EnableDolby compares its state with IsEnableDolby and
                                        // quits when they differ, which is how a quicker later
                                        // toggle overrides an earlier one.
                                        registryKey_Dolby.SetValue("IsEnableDolby", Convert.ToBoolean(value), RegistryValueKind.DWord);
                                        registryKey_Dolby.Close();
                                    }

                                    // here we use a thread implementation, generic setting hange the retuen without start to excute the Dolby engine.
                                    Thread t_dolby = new Thread(() => EnableDolby(Convert.ToBoolean(value)));
                                    // result is not updated here, so the caller gets the state
                                    // read back below, not the outcome of the switch.
                                    t_dolby.Start();
                                }
                            }
                            else if (DolbyHelper.StrCompareEqual(key, "CurrentAudioProfile"))
                            {
                                // Set Dolby profile.
                                result = SetAudioDispatch(AudioProfileCapabilityList.ProfileToInterface[key], DolbyRuntimeDefs.ProfileNameToProfileNumber[value]);
                            }
                            else if (DolbyHelper.StrCompareEqual(key, "LaunchUWP"))
                            {
                                // LaunchUWP ends the request at once. Any remaining settings are
                                // skipped, and the response holds only ErrorCode, without the
                                // state read-back.
                                result = AutoOptimization.LaunchUWP(int.Parse(value));
                                settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "ErrorCode", Value = result.ToString() });
                                return DolbyHelper.GenerateResponse(settingsResponse.ToJson(), ResponseType.Success);
                            }
                        }
                        catch (Exception e)
                        {

                        }
                    }

                    // Read-back after all settings: the enabled state comes from the device on the
                    // direct path and from the cache otherwise.
                    if (IsDolbyPowerSupported2())
                    {
                        isDolbyEnabled = DolbyHelper.BoolStr(IsDolbyPoweredOn2());
                    }
                    else
                    {

                        RegistryKey registry64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                        RegistryKey registryKey_Dolby = registry64.CreateSubKey(REG_DOLBY_CACHE);

                        if (registryKey_Dolby != null)
                        {
                            // The cached value is read as an int, matching the DWord written
                            // above. An absent value means 1, so a switch that was never set reads
                            // as on, which matches GetAudioProfileState's default.
                            isDolbyEnabled = DolbyHelper.BoolStr((int)registryKey_Dolby.GetValue("IsEnableDolby", 1) == 1);
                            registryKey_Dolby.Close();
                        }
                    }

                    // The profile is queried on both paths, so unlike GetAudioProfileState, the
                    // live profile name is reported even when the switch is off.
                    int profileNumber = QueryAudioDispatch(AudioProfileCapabilityList.ProfileToInterface["CurrentAudioProfile"]);
                    currentAudioProfile = "EQSPKR" + ";" + (profileNumber).ToString();
                    currentAudioProfile = DolbyRuntimeDefs.ProfileFriendlyName[currentAudioProfile];

                    settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "ErrorCode", Value = result.ToString() });
                    settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "IsAudioProfileEnabled", Value = isDolbyEnabled });
                    settingsResponse.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = currentAudioProfile });
                }
            }
            catch (Exception ex)
            {
                string threadInfo = ex.Message + System.Environment.NewLine + ex.StackTrace;
                LogUtil.Logger.Info("SetDolbyProfileState: " + ex.Message);
            }

            #endregion
            return DolbyHelper.GenerateResponse(settingsResponse.ToJson(), ResponseType.Success);
        }
        
        /// <summary>
        /// Public entry for the set request; it forwards the request unchanged.
        /// </summary>
        public Response SetAudioProfileStateSelect(string payload, Action<Response> reportProgress)
        {
            return SetAudioProfileState(payload, reportProgress);
        }
       
    }
}
