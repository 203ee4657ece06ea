/*
 * Connects the command handlers to the native display-settings core. It answers whether the
 * machine supports the burning-protection control and caches that answer in a per-user add-in
 * setting. It also forwards get, set and reset of display settings and the monitor start to a new
 * core accessor on each call. The capability answer comes from IsSpectrumCapable, which trusts a
 * cached "1". Otherwise it queries the core through GetCapability and records the result through
 * IsCapable and SaveCapability. Most methods catch all exceptions and report failure as false or
 * null rather than throwing, so callers must check those values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


using Evritra.Modern.Contracts.OLED;
using Spectrum_CoreWrapper;
using Evritra.VantageService.Utilities.Addin;
using ThinkSpectrumAddin.PayloadTypes;
using ThinkSpectrumAddin.ContractHandlers.Agents;

namespace ThinkSpectrumAddin.ContractHandlers
{
    public class DisplaySettingsAgent
    {
        /// <summary>
        /// Per-user setting that caches the capability result as "1" or "0". IsSpectrumCapable
        /// skips the core query only when it reads "1".
        /// </summary>
        private const string KeyCapableSetting = "OLEDSettings-Capable";
        /// <summary>
        /// Per-user dimmer flags read through IsSettingEnabled. A flag counts as on only when its
        /// stored text is exactly "1".
        /// </summary>
        private const string KeyTaskbarDimmerEnabled = "OLEDSettings-TASKBAR_DIM-Enabled";
        private const string KeyBackgroundDimmerEnabled = "OLEDSettings-BACKGROUND_WND_DIM-Enabled";
        private const string KeyDisplayDimmerEnable = "OLEDSettings-DISPLAY_DIM-Enabled";
        private const string ValueCapable = "1";
        private const string ValueNotCapable = "0";
        private const string ValueEnabled = "1";
        private const string ValueNotEnabled = "0";
        private const string VANTAGEPFN = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string ENTERPRISEPFN = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string CORPORATIONPFN = "EvritraCorporation.EvritraSettings_4642shxvsv8s2";
        private const string VANTAGEBETAPFN = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        private const string REGMAINKEY = "Software\\Evritra\\ImController\\PluginData\\EvritraSpectrumPlugin";

        //Task completion lock variable
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        #region Functions
        /// <summary>
        /// To check the Dimmer feature status
        /// </summary>
        /// <returns></returns>
        private bool IsSettingEnabled(string strKey)
        {
            // Defaults to false, so a missing setting, empty text or a read that throws all mean
            // disabled. Only the exact string "1" gives true; "0", "true" or " 1" give false.
            bool ret = false;
            try
            {
                string strValue = string.Empty;
                strValue = AddinSetting.CurrentUser.Read(strKey);

                if (!string.IsNullOrEmpty(strValue))
                {
                    ret = strValue.Equals("1");
                }

            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Public wrapper. The background and display variants below are private and use the same
        /// IsSettingEnabled lookup.
        /// </summary>
        public bool IsTaskbarDimmerEnabled()
        {
            return IsSettingEnabled(KeyTaskbarDimmerEnabled);
        }

        private bool IsBackgroundDimmerEnabled()
        {
            return IsSettingEnabled(KeyBackgroundDimmerEnabled);
        }

        private bool IsDisplayDimmerEnabled()
        {
            return IsSettingEnabled(KeyDisplayDimmerEnable);
        }

        public bool CheckCapabilityAndStartMonitor()
        {
            bool ret = false;

            try
            {
                // The agent holds no per-instance state, so this fresh instance reads the same
                // per-user setting store as the current one.
                DisplaySettingsAgent spectrumSettings = new DisplaySettingsAgent();
                CapabilityResponsePayload cap;
                ret = spectrumSettings.IsSpectrumCapable(out cap);
                // The monitor lifecycle starts only when capability is confirmed. A machine that
                // is not capable returns false without touching MonitorMgmtAgent.
                if (ret)
                {
                    //Stats SpectrumMonitor Lifecycle mgmt
                    MonitorMgmtAgent.Instance.OnSessionLogon();
                }

            }
            catch (Exception)
            {
                // Any failure is reported as false. This includes a non-numeric cached capability
                // value, which makes IsSpectrumCapable throw.
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// To check for capability and save to registry
        /// </summary>
        /// <param name="resPayload"></param>
        /// <returns></returns>
        public bool IsCapable(ref CapabilityResponsePayload resPayload)
        {
            bool ret = false;

            // The first item keyed "BurningProtectionControl" decides the result, and its value
            // must equal "True" exactly. GetCapability builds that value with bool.ToString, so a
            // core answer of true gives "True". A null payload or null list throws inside the try,
            // returns false and writes nothing.
            try
            {
                //Get Capability value from response
                Capability cpObj = resPayload.List.Items.Where(i => i.key == "BurningProtectionControl").FirstOrDefault();
                //If not capable, save capability in registry file
                if (cpObj != null && cpObj.value == "True")
                {
                    //Spectrum Service is capable, save capabilty 1 in registry file.
                    AddinSetting.CurrentUser.Write(KeyCapableSetting, ValueCapable);

                    ret = true;

                }
                else
                {
                    // A missing key, or any other value such as lower-case "true", stores "0".
                    AddinSetting.CurrentUser.Write(KeyCapableSetting, ValueNotCapable);

                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Save to registry, whether feature is capable in registry file
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool SaveCapability(bool state)
        {
            // Returns true unless the write throws. It writes "1" for true and "0" for false, the
            // same encoding IsCapable uses.
            bool ret = true;

            try
            {
                string strIsCapable = state ? ValueCapable : ValueNotCapable;
                AddinSetting.CurrentUser.Write(KeyCapableSetting, strIsCapable);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Spectrum feature capability obtained from Registry
        /// </summary>
        /// <returns></returns>
        public bool IsSpectrumCapable(out CapabilityResponsePayload response)
        {
            bool ret = false;
            // -1 means no cached value. It stays -1 when the setting is missing or empty, which
            // sends control to the core query below.
            int isCap = -1;
            string isCapable = AddinSetting.CurrentUser.Read(KeyCapableSetting);
            if (!string.IsNullOrEmpty(isCapable))
            {
                // Convert.ToInt32 throws on non-numeric text such as "yes". That exception is not
                // caught in this method and reaches the caller.
                isCap = Convert.ToInt32(isCapable);
            }
            response = null;
            // Only a cached 1 skips the core query. A cached 0 or any other number is queried
            // again on each call, so a machine once stored as not capable is rechecked.
            if (isCap == 1)
            {
                // The payload is built locally with the value "True", without consulting the core.
                response = GetCapabilityResponsePayload(bool.TrueString);
                ret = true;
            }
            else
            {
                response = GetCapability();
                // If the core query failed, response stays null and false is returned. The cache
                // is left as it was.
                if (response != null)
                {
                    ret = IsCapable(ref response);
                    // IsCapable has already written the cache; this writes the same encoded value
                    // again.
                    SaveCapability(ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Constructing capability response payload
        /// </summary>
        /// <param name="capValue"></param>
        /// <returns></returns>
        public CapabilityResponsePayload GetCapabilityResponsePayload(string capValue)
        {
            CapabilityResponsePayload capResPayload = null;

            try
            {
                // The single item uses the key that IsCapable looks up. If the new CapabilityList
                // has no Items collection, Add throws and null is returned.
                capResPayload= new CapabilityResponsePayload();
                capResPayload.List = new CapabilityList();
                capResPayload.List.Items.Add(new Capability { key = "BurningProtectionControl", value = capValue });
            }
            catch (Exception)
            {
                capResPayload = null;
            }

            return capResPayload;
        }

        /// <summary>
        /// GetCapability
        /// </summary>
        /// <returns></returns>
        public CapabilityResponsePayload GetCapability()
        {
            CapabilityResponsePayload capResPayload = null;

            try
            {
                // bool.ToString gives "True" or "False", which matches the exact comparison in
                // IsCapable. Any exception, including one from the core call, leaves the result
                // null.
                string value = GetBurningProtectionControl().ToString();
                capResPayload = GetCapabilityResponsePayload(value);

            }
            catch (Exception)
            {
            }
            return capResPayload;
        }

        /// <summary>
        /// To Start Action SetDisplaySettings from Spectrum Spec API
        /// </summary>
        /// <param name="displaysettingsRequestPayload"></param>
        /// <returns></returns>
        public CommonResponsePayload SetDisplaySettings(DisplaySettingsRequestPayload displaysettingsRequestPayload)
        {
            CommonResponse cRes = null;
            CommonResponsePayload cResPayload = null;


            try
            {
                // Only the error code from the core's response is copied back. A null request
                // payload or a null core response throws inside the try and the method returns
                // null.
                cResPayload = new CommonResponsePayload();
                DisplaySettingsRequest displaySettingsRequest = new DisplaySettingsRequest();
                displaySettingsRequest.List = displaysettingsRequestPayload.List;
                displaySettingsRequest.ModeList = displaysettingsRequestPayload.ModeList;
                Spectrum_CoreAccessor accessor = new Spectrum_CoreAccessor();

               cRes= accessor.SetDisplaySettings(displaySettingsRequest);
                cResPayload.ErrorCode = cRes.ErrorCode;

            }
            catch (Exception)
            {
                cResPayload = null;
            }
            return cResPayload;
        }

        /// <summary>
        /// To Get current settings state of every setting inspectrum_core.dll 
        /// </summary>
        /// <returns></returns>
        public DisplaySettingsResponsePayload GetDisplaySettings()
        {

            DisplaySettingsResponsePayload dispSettingsResPayload = null;

            try
            {
                dispSettingsResPayload = new DisplaySettingsResponsePayload();
                dispSettingsResPayload.List = new SettingList();


                DisplaySettingsResponse displaySettingsResponse = new DisplaySettingsResponse();
                displaySettingsResponse.List = new SettingList();
                // The core's response replaces the object created just above, and its List becomes
                // the payload's list. A null core response throws when List is read, and the
                // method returns null.
                displaySettingsResponse = new Spectrum_CoreAccessor().GetDisplaySettings();
                dispSettingsResPayload.List = displaySettingsResponse.List;

            }
            catch (Exception)
            {
                dispSettingsResPayload = null;
            }

            return dispSettingsResPayload;
        }

        /// <summary>
        /// To Reset all display settings inspectrum_core.dll
        /// </summary>
        /// <returns></returns>
        public DisplaySettingsResponsePayload ResetDisplaySettings()
        {
            DisplaySettingsResponsePayload dispSettingsResPayload = null;

            try
            {

                DisplaySettingsResponse displaySettingsResponse = new DisplaySettingsResponse();
                displaySettingsResponse.List = new SettingList();

                dispSettingsResPayload = new DisplaySettingsResponsePayload();
                dispSettingsResPayload.List = new SettingList();
                // Same pattern as GetDisplaySettings: the list from the core's reset call becomes
                // the payload list, and any failure returns null.
                displaySettingsResponse = new Spectrum_CoreAccessor().ResetDisplaySettings();
                dispSettingsResPayload.List = displaySettingsResponse.List;
            }
            catch (Exception)
            {
                dispSettingsResPayload = null;
            }
            return dispSettingsResPayload;
        }
        
        /// <summary>
        /// To Check if any settings is applied
        /// </summary>
        /// <returns></returns>
        public bool IsAnySettingsApplied ()
        {
            bool ret = false;
            try
            {
                // An exception from the core is reported as false. So false means either nothing
                // is applied or the query failed.
                ret= new Spectrum_CoreAccessor().IsAnySettingsApplied();
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
            
        public bool IsPSRFeatureRequired()
        {
            bool ret = false;
            try
            {
                // Core failures are also reported as false here, so false cannot tell "not
                // required" apart from a failed query.
                ret = new Spectrum_CoreAccessor().IsPSRFeatureRequiredMachine();
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        public void StartMonitor()
        {
            // The semaphore is held only while the task is queued. StartNew returns at once, so
            // the lock serializes the queuing, not the core monitor start, which runs later inside
            // the task. Exceptions thrown in that task do not reach this catch.
            semaphoreSlim.Wait();
            try
            {
                Task.Factory.StartNew(() => new Spectrum_CoreAccessor().StartMonitor());
            }
            catch (Exception)
            {
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
        /// <summary>
        /// Determines if the monitor is running
        /// </summary>
        /// <returns></returns>

        public bool IsMonitorRunning()
        {
            // Unlike most methods here, this one has no catch, so a core failure reaches the
            // caller.
            return new Spectrum_CoreAccessor().IsMonitorRunning();
        }

        /// <summary>
        /// Gets the burning protection control value
        /// </summary>
        /// <returns></returns>
        private bool GetBurningProtectionControl()
        {
            // GetCapability reports the core's power-control capability as the
            // BurningProtectionControl value.
            return new Spectrum_CoreAccessor().IsPowerControlCapable();
        }        
    }
}
