/*
 * Serves camera privacy and background-blur requests, given and answered as JSON strings, through
 * one shared instance. The constructor reads the BIOS version to set bVersionDisabled, caches the
 * front and rear camera names from CameraDS and loads the blur profile into curData. Every later
 * request reads these fields, and GetCameraCapabilities refreshes the names. Privacy handlers
 * parse an MmDictionary, call CameraDS per camera and serialize an MmDictionary reply. Blur
 * handlers go through GetBGBlur and SetBGBlur to BGBlurDll and update curData only for calls the
 * native side accepted. Most failures are logged and produce a partly filled or empty reply
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.LogUtil;
using MultimediaAddin.PayloadTypes;
using Evritra.VantageService.Utilities;
using static MultimediaAddin.PayloadTypes.Camera.CameraRuntimeDefs;
using MultimediaAddin.PayloadTypes.Camera;
using Microsoft.Win32;

namespace MultimediaAddin.ContractHandlers.Camera
{
    /// <summary>
    /// Instances come only from Instannce, since the constructor is private, so all fields below
    /// are state shared by every request handler.
    /// </summary>
    public class CameraAccess
    {
        #region SINGLETON - Instance initializtion
        private static CameraAccess _instance = null;
        private static readonly object SynObject = new object();
        public static CameraAccess Instannce
        {
            get
            {
                // The lock makes the null check and the creation one step, so concurrent first
                // callers cannot store two instances or run the constructor's registry and native
                // calls twice.
                lock (SynObject)
                {
                    return _instance ?? (_instance = new CameraAccess());
                }
            }
        }
        #endregion
        /// <summary>
        /// These hold the names CameraDS reports. They are null if CameraDS.Instance is null, and
        /// the text NULL is treated elsewhere as no camera.
        /// </summary>
        private string FrontCameraName = "";
        private string RearCameraName = "";

        /// <summary>
        /// Set only by ForException. When true, the capability report hides both cameras and camera
        /// properties, and the flag is passed to every CameraDS privacy call.
        /// </summary>
        private bool bVersionDisabled = false;
        /// <summary>
        /// Cached blur state. data is filled from the native profile, and cap, ctrl and mode are
        /// read and updated by the blur handlers and by the IsDebug test path.
        /// </summary>
        private BGBlurDll.BgData curData;

        private CameraAccess()
        {
            // Runs before the camera lookup, so bVersionDisabled is settled before any request is
            // served.
            ForException();

            /* Search for Camera */
            FrontCameraName = CameraDS.Instance?.GetFrontInternalCameraName();
            RearCameraName = CameraDS.Instance?.GetRearInternalCameraName();


            //Default
            int data = 0;
            // curData.data is overwritten only on a zero return; otherwise curData keeps whatever
            // it already held.
            if(GetBGBlur(ref data) == 0)
            {
                curData.data = data;
            }
        }

        /// <summary>
        /// Reads BIOSVersion from the local machine registry and sets bVersionDisabled when the
        /// value starts with N1OET, with N1L, or with any prefix in array. A missing key leaves the
        /// flag false. A null value becomes the empty string, which matches none of the prefixes.
        /// Any exception, such as denied registry access, is swallowed and the flag stays as it
        /// was.
        /// </summary>
        private void ForException()
        {
            // Find on this list returns null when no prefix matches, and IsNullOrEmpty turns that
            // into no match.
            string[] array = new string[] { "DFCN", "3TCN", "3SCN" };

            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS"))
                {
                    if (registryKey != null)
                    {
                        object value = registryKey.GetValue("BIOSVersion");
                        string text = (value == null) ? "" : value.ToString();

                        // The pattern ^N1L.* matches any text that starts with N1L, so both tests
                        // here are prefix checks.
                        if (text.StartsWith("N1OET") || Regex.IsMatch(text, "^N1L.*"))
                        {
                            bVersionDisabled = true;
                        }
                        else if (!string.IsNullOrEmpty(array.ToList<string>().Find((string o) => text.StartsWith(o))))
                        {
                            bVersionDisabled = true;
                        }
                        registryKey.Close();
                    }
                }
            }
            catch
            {

            }
        }

        /* Camera Privacy - get function */
        #region Get function
        public string GetCameraPrivacy(string request)
        {
            Logger.Log(Logger.Level.Info, "Enter Camera Privacy function:");
            MmDictionary outputKvPairs = new MmDictionary();
            // retCode is used to index StateOnOff only after a CameraDS call has overwritten it.
            int retCode = 0xFF;
            try
            {
                /* extract request */
                String l_key = null, l_value = null;
                CameraRuntimeDefs.PrivacyPermissionType privacyPermission = CameraRuntimeDefs.PrivacyPermissionType.Allowed;

                // Only the first item of the first list is read, and extra items are ignored. A
                // null, empty or unparsable request ends in the catch below, and the reply stays
                // an empty MmDictionary.
                MmDictionary inputKvPairs = Newtonsoft.Json.JsonConvert.DeserializeObject<MmDictionary>(request);
                if (inputKvPairs.keyValueList.Count() > 0 && inputKvPairs.keyValueList[0].item.Count() > 0)
                {
                    l_key = inputKvPairs.keyValueList[0].item[0].key;
                    l_value = inputKvPairs.keyValueList[0].item[0].value;
                }

                // String.Compare with a null l_key returns nonzero, so a request without items, or
                // with any key other than Location, produces no entries.
                if (String.Compare(l_key, "Location") == 0)
                {
                    // Example: the value all adds two items to one list, the Front entry first and
                    // then the Rear entry, each keyed through LocationStr.
                    if (0 == String.Compare(l_value, "all")) //get all camera's Privacy
                    {
                        outputKvPairs.keyValueList.Add(new MmDictionaryKeyValueList());

                        retCode = CameraDS.Instance.GetCameraPrivacy(FrontCameraName, bVersionDisabled, out privacyPermission);
                        // The value is StateOnOff of the CameraDS return code only when
                        // privacyPermission equals the enum's zero value. Any other permission
                        // gives StateOnOff[-2].
                        outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem
                        {
                            key = LocationStr[CameraLocation.Front],
                            value = (privacyPermission == 0 ? StateOnOff[retCode] : StateOnOff[-2]),//-2 for No Permission
                        });

                        retCode = CameraDS.Instance.GetCameraPrivacy(RearCameraName, bVersionDisabled, out privacyPermission);
                        outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem
                        {
                            key = LocationStr[CameraLocation.Rear],
                            value = (privacyPermission == 0 ? StateOnOff[retCode] : StateOnOff[-2]),
                        });
                    }
                    else //get a specific camera's Privacy
                    {
                        outputKvPairs.keyValueList.Add(new MmDictionaryKeyValueList());
                        // Location is indexed with the raw request value. If that lookup throws,
                        // the catch logs it and the reply holds only the empty list added above. A
                        // value that maps to neither Front nor Rear also leaves the list empty.
                        if (Location[l_value] == CameraLocation.Front)
                        {
                            retCode = CameraDS.Instance.GetCameraPrivacy(FrontCameraName, bVersionDisabled, out privacyPermission);
                            outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem
                            {
                                key = LocationStr[CameraLocation.Front],
                                value = (privacyPermission == 0 ? StateOnOff[retCode] : StateOnOff[-2]),
                            });
                        }
                        else if (Location[l_value] == CameraLocation.Rear)
                        {
                            retCode = CameraDS.Instance.GetCameraPrivacy(RearCameraName, bVersionDisabled, out privacyPermission);
                            outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem
                            {
                                key = LocationStr[CameraLocation.Rear],
                                value = (privacyPermission == 0 ? StateOnOff[retCode] : StateOnOff[-2]),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one between the two CameraDS calls, is logged, and
                // whatever entries were added so far are still returned.
                Logger.Log(Logger.Level.Error, "GetPrivacy: " + ex.Message);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }
        #endregion

        /* Camera Privacy - set function */
        #region Set function
        public string SetCameraPrivacy(string request)
        {
            // Results are gathered here first and copied into outputKvPairs only if at least one
            // was produced.
            List<MmDictionaryKeyValueListItem> rspList = new List<MmDictionaryKeyValueListItem>();
            MmDictionary outputKvPairs = new MmDictionary();
            try
            {
                // Parsed with SerializeUtil rather than JsonConvert. A parse failure is logged by
                // the outer catch, and the reply is an empty MmDictionary.
                MmDictionary inputKvPairs = SerializeUtil.Serialization<MmDictionary>.FromJson(request);
                if (inputKvPairs.keyValueList.Count() > 0 && inputKvPairs.keyValueList[0].item.Count() > 0)
                {
                    // Each item of the first list has its own try, so one bad item does not stop
                    // the rest.
                    for (int i = 0; i < inputKvPairs.keyValueList[0].item.Count(); i++)
                    {
                        // The item key names a camera location, and the value is the requested
                        // privacy setting, translated through State01.
                        string privacyState = inputKvPairs.keyValueList[0].item[i].key;
                        string privacyOn = inputKvPairs.keyValueList[0].item[i].value;
                        // Stays 0xFF, that is 255, in the catch reply when the failure comes
                        // before SetCameraPrivacy returns, for example when the Location lookup
                        // throws.
                        int retCode = 0xFF;
                        try
                        {
                            string cameraName = "NULL";
                            if (CameraRuntimeDefs.Location[privacyState] == CameraLocation.Front)
                            {
                                cameraName = (string)(FrontCameraName);
                            }
                            else if (CameraRuntimeDefs.Location[privacyState] == CameraLocation.Rear)
                            {
                                cameraName = (string)(RearCameraName);
                            }

                            // A location other than Front or Rear, or a camera whose stored name
                            // is the text NULL, adds nothing to the reply.
                            if (cameraName != "NULL")
                            {
                                // Example: for key K, the reply gets K with the set call's return
                                // code, then KStatus with the state read back afterward and mapped
                                // as in GetCameraPrivacy.
                                retCode = CameraDS.Instance.SetCameraPrivacy(cameraName, State01[privacyOn], bVersionDisabled);
                                MmDictionaryKeyValueListItem setState = new MmDictionaryKeyValueListItem
                                {
                                    key = privacyState,
                                    value = retCode.ToString()
                                };
                                rspList.Add(setState);

                                CameraRuntimeDefs.PrivacyPermissionType privacyPermission = CameraRuntimeDefs.PrivacyPermissionType.Allowed;
                                // Reading back after setting reports the state CameraDS gives
                                // after the change, not only whether the set call returned
                                // success.
                                retCode = CameraDS.Instance.GetCameraPrivacy(cameraName, bVersionDisabled, out privacyPermission);
                                MmDictionaryKeyValueListItem getState = new MmDictionaryKeyValueListItem
                                {
                                    key = privacyState + "Status",
                                    value = (privacyPermission == 0 ? StateOnOff[retCode] : StateOnOff[-2]),
                                };
                                rspList.Add(getState);
                            }
                        }
                        catch (Exception)
                        {
                            // If the failure comes after the set entry was added, the key appears
                            // twice. retCode then holds the last CameraDS return code that was
                            // assigned.
                            rspList.Add(new MmDictionaryKeyValueListItem
                            {
                                key = privacyState,
                                value = retCode.ToString(),
                            });
                        }
                    }
                    // With no results, the reply has no list at all rather than an empty one.
                    if (rspList.Count > 0)
                    {
                        outputKvPairs.keyValueList.Add(new MmDictionaryKeyValueList());
                        foreach (MmDictionaryKeyValueListItem i in rspList)
                        {
                            outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                            {
                                key = i.key,
                                value = i.value,
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "SetPrivacy: " + ex.Message);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }
        #endregion

        /* Camera background brightness adjustment - get function */
        #region GetCameraBGBlur
        public string GetCameraBGBlur(string request)
        {
            MmDictionary outputKvPairs = new MmDictionary();
            // Nothing on the IsDebug path assigns errcode, so test requests report ErrorCode 0
            // unless building the reply fails.
            int errcode = 0;
            int BGBlurData = 0;

            try
            {
                string l_key = string.Empty;
                string l_value = string.Empty;
                // Request parsing failures are logged here and treated like an empty request, so
                // the method falls through to reading the native profile.
                try
                {
                    if (!string.IsNullOrEmpty(request))
                    {
                        MmDictionary inputKvPairs = SerializeUtil.Serialization<MmDictionary>.FromJson(request);
                        if (inputKvPairs.keyValueList.Count() > 0 && inputKvPairs.keyValueList[0].item.Count() > 0)
                        {
                            l_key = inputKvPairs.keyValueList[0].item[0].key;
                            l_value = inputKvPairs.keyValueList[0].item[0].value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Error, "GetCameraBGBlur error, " + ex.Message);
                }


                // IsDebug writes fixed cap, ctrl and mode values straight into curData without
                // calling the native side. These values stay in effect for later calls, including
                // the cap check in SetCameraBGBlur.
                if (string.Compare(l_key, "IsDebug") == 0) //for test
                {
                    // Example: value 3 sets cap 1, ctrl 1 and mode 1, so the reply reads Supported
                    // 1, Enabled 1, Mode 1, ErrorCode 0. A value outside 0 to 4 leaves curData
                    // unchanged.
                    switch (l_value)
                    {
                        case "0":
                            curData.cap = 0; curData.ctrl = 0; curData.mode = 0; curData.reserved = 0;
                            break;
                        case "1":
                            curData.cap = 1; curData.ctrl = 0; curData.mode = 0; curData.reserved = 0;
                            break;
                        case "2":
                            curData.cap = 1; curData.ctrl = 1; curData.mode = 0; curData.reserved = 0;
                            break;
                        case "3":
                            curData.cap = 1; curData.ctrl = 1; curData.mode = 1; curData.reserved = 0;
                            break;
                        case "4":
                            curData.cap = 1; curData.ctrl = 1; curData.mode = 2; curData.reserved = 0;
                            break;
                    }
                }
                else //for UI
                {
                    // A nonzero errcode keeps the previous curData and is passed through as
                    // ErrorCode, so the other three values may be from an earlier read.
                    errcode = GetBGBlur(ref BGBlurData);
                    if (errcode == 0)
                    {
                        curData.data = BGBlurData;
                    }
                }

                // When no exception occurs, the reply holds these four items in this order.
                outputKvPairs.keyValueList.Add(new MmDictionaryKeyValueList());
                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "CameraBGBlurSupported",
                    value = curData.cap.ToString(),
                });
                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "CameraBGBlurEnabled",
                    value = curData.ctrl.ToString(),
                });
                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "CameraBGBlurMode",
                    value = curData.mode.ToString(),
                });

                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "ErrorCode",
                    value = errcode.ToString(),
                });
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, ex.Message);
                // Failures while building the reply append ErrorCode 255 to the first list, after
                // whatever items were already added.
                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "ErrorCode",
                    value = "255",
                });
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }
        #endregion

        /* Camera background brightness adjustment - set function */
        #region SetCameraBGBlur
        public string SetCameraBGBlur(string request)
        {
            MmDictionary outputKvPairs = new MmDictionary();
            // The list is created up front so ErrorCode can be added below on every path that
            // reaches it.
            outputKvPairs.keyValueList.Add(new MmDictionaryKeyValueList());

            // -1 is reported when nothing was sent: blur unsupported, no items, or an Enabled
            // value equal to the current ctrl with no Mode item.
            int errcode = -1;
            try
            {
                // cap comes from curData, so it reflects the last native read or the IsDebug test
                // setting.
                if (curData.cap == 0)
                {
                    Logger.Log(Logger.Level.Info, "SetCameraBGBlur: Do not support BGBlur!!");
                }
                else
                {
                    MmDictionary inputKvPairs = SerializeUtil.Serialization<MmDictionary>.FromJson(request);
                    if (inputKvPairs.keyValueList.Count() > 0 && inputKvPairs.keyValueList[0].item.Count() > 0)
                    {
                        try
                        {
                            // Edits go into bg, and curData fields are updated only for SetBGBlur
                            // calls that return 0.
                            BGBlurDll.BgData bg = curData;

                            for (int i = 0; i < inputKvPairs.keyValueList[0].item.Count(); i++)
                            {
                                string key = inputKvPairs.keyValueList[0].item[i].key;
                                string value = inputKvPairs.keyValueList[0].item[i].value;

                                // Both keys are checked for every item, and items are applied in
                                // request order.
                                if (string.Compare(key, "CameraBGBlurEnabled") == 0)
                                {
                                    bg.ctrl = uint.Parse(value);
                                }
                                if (string.Compare(key, "CameraBGBlurMode") == 0)
                                {
                                    // uint.Parse throws on non-numeric or negative text, which
                                    // ends the loop in the inner catch. Changes already committed
                                    // to curData before that remain.
                                    bg.mode = uint.Parse(value);

                                    // The mode is sent at once with key 1, inside the loop. If an
                                    // Enabled item came earlier in the request, bg.ctrl is already
                                    // set when bg.data is sent.
                                    errcode = SetBGBlur(1, bg.data);
                                    if (errcode == 0)
                                    {
                                        curData.mode = bg.mode;
                                    }
                                }
                            }
                            // ctrl is sent once, after the loop, with key 0, and only when it
                            // differs from curData.ctrl. Example: items Enabled 1 then Mode 2,
                            // with curData ctrl 0 and mode 0, make the key 1 call and set
                            // curData.mode to 2 on success. They then make the key 0 call and set
                            // curData.ctrl to 1, and the reply carries the key 0 call's return
                            // code.
                            if (bg.ctrl != curData.ctrl)
                            {
                                errcode = SetBGBlur(0, bg.data);
                                if (errcode == 0)
                                {
                                    curData.ctrl = bg.ctrl;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.Level.Error, "SetBGBlur1:" + ex.Message);
                        }
                    }
                }

                // Only the return code of the last SetBGBlur call reaches the reply.
                outputKvPairs.keyValueList[0].item.Add(new MmDictionaryKeyValueListItem()
                {
                    key = "ErrorCode",
                    value = errcode.ToString(),
                });
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "SetBGBlur2: " + ex.Message);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }
        #endregion

        /* Camera Setting capability */
        #region Camera Settings Capability - get Capability function
        public string GetCameraCapabilities(string request)
        {
            Logger.Log(Logger.Level.Info, "Enter Capability function:");
            CapabilityResponse outputKvPairs = new CapabilityResponse();
            try
            {
                outputKvPairs.CapabilityList.Add(new CapabilityList());
                // The camera names are refreshed here, and the new values are used by all later
                // privacy and restore requests.
                FrontCameraName = CameraDS.Instance?.GetFrontInternalCameraName();
                RearCameraName = CameraDS.Instance?.GetRearInternalCameraName();

                // A camera is reported as present only when its name is not the text NULL and
                // bVersionDisabled is false.
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "FrontCamera",
                    Value = (FrontCameraName == "NULL" || bVersionDisabled) ? "false" : "true"
                });

                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "RearCamera",
                    Value = (RearCameraName == "NULL" || bVersionDisabled) ? "false" : "true"
                });

                CameraRuntimeDefs.PrivacyPermissionType privacyPermission = CameraRuntimeDefs.PrivacyPermissionType.Allowed;
                // Privacy capability is judged from the front camera alone.
                int ret = CameraDS.Instance.GetCameraPrivacy(FrontCameraName, bVersionDisabled, out privacyPermission);

                // Example: a zero-valued permission with ret 1 gives true, and with ret 255 it
                // gives false. Any other permission gives NoPermission, whatever ret is.
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraPrivacy",
                    Value = (privacyPermission == 0 ? ((ret == 0 || ret == 1) ? "true" : "false") : "NoPermission"),
                });

                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "PrivacyPermission",
                    Value = privacyPermission.ToString(),
                });

                // StateOnOff is indexed by ret whatever the permission is, unlike the privacy
                // getters, which substitute -2.
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "PrivacyState",
                    Value = StateOnOff[ret].ToString(),
                });

                // This setting and the three that follow are always reported as unsupported.
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraLocation",
                    Value = "false",
                });

                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraBrightness",
                    Value = "false",
                });

                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraContrast",
                    Value = "false",
                });

                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraExposure",
                    Value = "false",
                });

                // Depends only on bVersionDisabled.
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "CameraProperties",
                    Value = bVersionDisabled ? "false" : "true",
                });

            }
            catch (Exception ex)
            {
                // A failure leaves the capabilities added before it in the reply.
                Logger.Log(Logger.Level.Error, "GetCapability: " + ex.Message);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }

        public string GetCameraPermission(string request)
        {
            Logger.Log(Logger.Level.Info, "Enter GetCameraPermission:");
            CapabilityResponse outputKvPairs = new CapabilityResponse();
            try
            {
                outputKvPairs.CapabilityList.Add(new CapabilityList());
                // Asks CameraDS for the permission without naming a camera, and reports the enum's
                // name through ToString.
                CameraRuntimeDefs.PrivacyPermissionType privacyPermission = CameraDS.Instance.GetCameraPermission();
                outputKvPairs.CapabilityList[0].Capability.Add(new Capability()
                {
                    Key = "PrivacyPermission",
                    Value = privacyPermission.ToString(),
                });

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "GetCapability: " + ex.Message);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(outputKvPairs);
        }
        #endregion

        /* Restore default Camera Privacy */
        #region Restore Default
        public string RestoreDefaultAsync(string request)
        {
            Logger.Log(Logger.Level.Info, "RestoreDefaultAsync");
            // The caller is blocked for three seconds before the package check; the whole method
            // runs synchronously.
            System.Threading.Thread.Sleep(3000);

            // Defaults are restored only when neither package checked through InstallationChecker
            // is installed; otherwise nothing changes.
            if (!InstallationChecker.IsPackageInstalled(InstallationChecker.VantageFamilyName) &&
                !InstallationChecker.IsPackageInstalled(InstallationChecker.VantageBetaFamilyName))
            {
                /* Restore Camera Privacy */
                Logger.Info("Restore Camera Privacy");
                // Only the front camera's privacy is reset, to 0 as CameraDS interprets it, and
                // the return value is ignored.
                CameraDS.Instance?.SetCameraPrivacy(FrontCameraName, 0, bVersionDisabled);
                Logger.Info("Restore Camera Blur");
                uint ctrl = 0;
                uint mode = 0;

                // Sends blur profile data with ctrl and mode set to 0 under key 0, the key
                // SetCameraBGBlur uses for ctrl changes. The return code is ignored.
                BGBlurDll.BgData bg = curData; bg.ctrl = ctrl; bg.mode = mode;
                SetBGBlur(0, bg.data);
            }
            // The reply is always the empty string.
            return String.Empty;
        }
        #endregion

        /// <summary>
        /// Reads the native blur profile through an IntPtr and hands its value back as an int. ret
        /// is the native return code, and every caller here treats 0 as success.
        /// </summary>
        private int GetBGBlur(ref int data)
        {
            int ret = 0;
            IntPtr p = IntPtr.Zero;
            try
            {
                ret = BGBlurDll.GetBlurProfile(ref p);
                // ToInt32 throws OverflowException in a 64-bit process if the pointer value does
                // not fit in 32 bits. That lands in the catch with data unchanged and ret holding
                // the native code.
                data = p.ToInt32();
            }
            catch (Exception ex)
            {
                // If GetBlurProfile itself throws, ret keeps its initial 0 and data is left as
                // passed in.
                Logger.Log(Logger.Level.Error, ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Callers pass key 1 after a mode change and key 0 for ctrl changes and the restore, with
        /// value as the whole profile data.
        /// </summary>
        private int SetBGBlur(int key, int value)
        {
            int ret = 0;
            try
            {
                ret = BGBlurDll.SetBlurProfile(key, value);
            }
            catch
            {

            }
            return ret;
        }
    }
}
