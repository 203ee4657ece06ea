/*
 * Reads and changes firmware settings through WMI classes in root\WMI, sending every query and
 * method call through the injected IWmiProvider. Most operations first look up the target class's
 * InstanceName with GetInstanceName, then call a method on that instance and parse the returned
 * string, often as a bit field whose top bit reports command status. The constructor reports
 * discrete-GPU presence to firmware at once. GPU mode changes combine the assistant class, the
 * game-zone class and the BIOS setting list. I/O items are written one at a time, gated by
 * ItemControl and registry policy values, and then committed with a single save call.
 */
using Evritra.VantageService.Utilities;
using SelveZo.Bios;
using SelveZo.ContractHandlers;
using SelveZo.PayloadTypes;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace SelveZo.WMI
{
    internal class WmiAgent
    {
        /// <summary>
        /// Set once in the constructor before InitDGPUStatus runs, and used by every query and
        /// method call in the class.
        /// </summary>
        private IWmiProvider _wmiProvider = null;

        /// <summary>
        /// Setting names that GetIOControlItems looks for in the BIOS setting list. This array is
        /// searched before _tpeIOControlItems, and that order is the order of the returned items.
        /// </summary>
        private readonly string[] _smbIOControlItems = { "WirelessLAN", "EthernetLAN", "WirelessWAN", "Bluetooth", "USBPort", "MemoryCardSlot", "SmartCardSlot", "IntegratedCamera", "Microphone", "FingerprintReader", "Thunderbolt(TM)", };
        private readonly string[] _tpeIOControlItems = { "EthernetLANAccess", "WirelessLANAccess", "WirelessWANAccess", "BluetoothAccess", "USBPortAccess", "MemoryCardSlotAccess", "SmartCardSlotAccess", "IntegratedCameraAccess", "IntegratedAudioAccess", "MicrophoneAccess", "FingerprintReaderAccess", "ThunderboltAccess", "IOAccessTouchPanel", "NfcAccess", };


        public WmiAgent(IWmiProvider wmiProvider)
        {
            _wmiProvider = wmiProvider;
            // Runs during construction, so creating an agent already issues WMI calls; the
            // method's own catch keeps a failure from aborting the constructor.
            InitDGPUStatus();
        }


        /// <summary>
        /// Builds a value with the low len bits set by shifting in ones, so len 3 goes 0 → 1 → 3 →
        /// 7. Zero or negative len gives 0.
        /// </summary>
        private static int GetMask(int len = 1)
        {
            int mask = 0;
            if (len <= 0)
                return mask;
            for (int i = 0; i < len; i++)
            {
                mask <<= 1;
                mask += 1;
            }

            return mask;
        }

        /// <summary>
        /// Extracts len bits starting at bit Start. For example, 0x00230000 with Start 16 and len 8
        /// shifts to 0x23 and masks with 0xFF, giving 0x23.
        /// </summary>
        private static int GetIntegerSomeBit(uint _Resource, int Start, int len = 1)
        {
            var mask = GetMask(len);
            return ((int)_Resource >> Start) & mask;
        }

        /// <summary>
        /// Fills data from two calls: the capability word supplies a version byte and the selection
        /// list supplies the allowed GraphicsDevice values. It returns false if either call or
        /// parse throws, and data may then already be partly filled.
        /// </summary>
        public bool AdvancedGPUCapbility(ref AdvancedGPUCapbilityData data)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraBiosAssistant);
                var ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraBiosAssistant, instanceName, "GetCapabilityValue", null, "Data");
                LogUtil.Logger.Info("WmiAgent GetBiosCapability WMI return: " + ret);
                // Bits 16–23 of the capability word hold the version, with the major in the high
                // nibble and the minor in the low nibble. A capability of 0x00230000 gives 0x23,
                // so MajorVer 2 and MinorVer 3.
                var val = (uint)GetIntegerSomeBit(uint.Parse(ret), 16, 8);
                data.MajorVer = GetIntegerSomeBit(val, 4, 4);
                data.MinorVer = GetIntegerSomeBit(val, 0, 4);

                instanceName = GetInstanceName(WmiClassGetBiosSelections);
                var getParams = new Dictionary<string, string>() 
                { 
                    { "Item", "GraphicsDevice" } 
                };
                ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassGetBiosSelections, instanceName, "GetBiosSelections", getParams, "Selections");
                // The selection string is comma-separated, empty pieces are dropped and the rest
                // are trimmed, so "A, B," adds "A" and "B". Entries are appended, so
                // SupportedGPUMode must already exist and repeated calls add duplicates.
                foreach (var item in ret.Split(new char[] { ',', }, StringSplitOptions.RemoveEmptyEntries))
                {
                    data.SupportedGPUMode.Add(item.Trim());
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent AdvancedGPUCapbility failed. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the current GraphicsDevice setting and returns the text after its comma, so
        /// "GraphicsDevice,X" yields "X". An entry that splits into any other number of parts is
        /// returned whole.
        /// </summary>
        public string GetAdvancedGPUMode()
        {
            try
            {
                var sqlStr = "SELECT * FROM Evritra_BiosSetting";
                var retSet = _wmiProvider.QueryData(WmiNamespace, sqlStr, "CurrentSetting");
                var ret = string.Empty;
                if(retSet != null && retSet.Count > 0)
                {
                    // List.Find returns null when no entry mentions GraphicsDevice; the Split
                    // below then throws and the catch returns an empty string.
                    ret = retSet.Find(item => item.Contains("GraphicsDevice"));
                }                
                LogUtil.Logger.Info("WmiAgent GetAdvancedGPUMode: " + ret);
                string[] parts = ret.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    ret = parts[1].Trim();
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetAdvancedGPUMode Exception. " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends the requested mode as a single GraphicsDevice item through SetIOControlItem, so it
        /// passes the same separator check and final save step as any other I/O item.
        /// </summary>
        public bool SetAdvancedGPUMode(AdvancedGPUModeStatusData request)
        {
            var gpuItem = new IOControlItem();
            gpuItem.ItemName = "GraphicsDevice";
            gpuItem.ItemValue = request.GpuMode.Trim();
            var ctrlData = new IOControlItem[] { gpuItem };
            var request1 = new IOControlRequest() { IOControlItems = ctrlData };
            return SetIOControlItem(request1);
        }

        /// <summary>
        /// A DGPUMode request goes only through the assistant class. Any other request first leaves
        /// DGPUMode through the assistant if firmware reports that mode, then writes the mode to
        /// the game-zone class and reads it back. Success means the read-back string equals the
        /// requested mode's number.
        /// </summary>
        public bool SetGPUMode(GPUModeStatusData request, List<ProcessItem> processList = null)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraGameZone);
                if (request != null)
                {
                    if (request.IGPUMode == GPUModeStatus.DGPUMode)
                    {
                        // The assistant value is passed through unchanged, and the result is only
                        // its command-status bit.
                        return SetAssistantValue(FunctionID.GPUMode, "01").CommandStatus;
                    }

                    var setStatus = true;
                    // The starting mode decides both whether the assistant must be reset first and
                    // whether the IGPU-only guard below applies.
                    var initStatus = GetGPUMode();
                    if(initStatus == GPUModeStatus.DGPUMode)
                    {
                        setStatus = SetAssistantValue(FunctionID.GPUMode, "02").CommandStatus;
                    }

                    if(setStatus == true)
                    {
                        var setParams = new Dictionary<string, string>()
                        {
                            { "mode", string.Format("{0}", (int)request.IGPUMode) }
                        };

                        // Entering IGPU-only from mode 0 or AutoMode is refused while processList
                        // holds entries after being passed to GPUInfoHandler.GPUProcessInfo; a
                        // null list counts as zero entries.
                        if ((initStatus == 0) || (initStatus == GPUModeStatus.AutoMode))
                        {
                            if (request.IGPUMode == GPUModeStatus.IGPUOnlyMode)
                            {
                                GPUInfoHandler.GPUProcessInfo(processList);
                                var processCnt = processList?.Count ?? 0;
                                if (processCnt != 0)
                                {
                                    LogUtil.Logger.Info(string.Format("Request to igpu only: Init: {0} GPU Process cout: {1}", initStatus, processCnt));
                                    return false;//Not allow to set IGPU only and return faile 
                                }

                                // Same set-and-read-back sequence as the general path below, kept
                                // separate so the log line marks the IGPU-only case.
                                _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone
                                    , instanceName, "SetIGPUModeStatus", setParams, "Data");

                                var onlyRet = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone
                                    , instanceName, "GetIGPUModeStatus", null, "Data");

                                int onlyStatus = -1;
                                // If the read-back is not a number, TryParse leaves 0 and only the
                                // log shows it; the return value still compares the raw strings.
                                int.TryParse(onlyRet, out onlyStatus);
                                LogUtil.Logger.Info(string.Format("Request to igpu only: Init: {0} Return: {1}", initStatus, (GPUModeStatus)onlyStatus));

                                // The comparison is on strings: if the requested mode's number is
                                // 2, success needs the read-back to be exactly "2", and " 2" or
                                // null fails.
                                return (onlyRet == string.Format("{0}", (int)request.IGPUMode));
                            }
                        }

                        _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone
                            , instanceName, "SetIGPUModeStatus", setParams, "Data");

                        var ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone
                            , instanceName, "GetIGPUModeStatus", null, "Data");

                        int nRet = -1;
                        int.TryParse(ret, out nRet);
                        LogUtil.Logger.Info(string.Format("Request to:  {0}  Init: {1}  Return: {2}", request.IGPUMode, initStatus, (GPUModeStatus)nRet));

                        return (ret == string.Format("{0}", (int)request.IGPUMode));
                    }
                    else
                    {
                        LogUtil.Logger.Info("WmiAgent SetGPUMode Set IGPU value failed.");
                        return false;                        
                    }
                }
                else
                {
                    LogUtil.Logger.Error("WmiAgent SetGPUMode request is null.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent SetGPUMode failed. " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Removes spaces from the GraphicsDevice setting text and matches it case-insensitively.
        /// SwitchableGraphics or DynamicGraphics defers to the game-zone read-back,
        /// DiscreteGraphics maps to DGPUMode, and anything else stays UnKnown. A read-back that is
        /// not an unsigned number throws and also ends as UnKnown.
        /// </summary>
        public GPUModeStatus GetGPUMode()
        {
            try
            {
                var sqlStr = "SELECT * FROM Evritra_BiosSetting";
                var retSet = _wmiProvider.QueryData(WmiNamespace, sqlStr, "CurrentSetting");
                var graphicDevice = string.Empty;
                if (retSet != null && retSet.Count > 0)
                {
                    graphicDevice = retSet.Find(item => item.Contains("GraphicsDevice"));
                }

                LogUtil.Logger.Info("WmiAgent GetGPUMode graphicDevice: " + graphicDevice);
                var status = GPUModeStatus.UnKnown;
                if (!string.IsNullOrEmpty(graphicDevice))
                {
                    // Removing spaces lets "Switchable Graphics" pass the same check as
                    // "SwitchableGraphics".
                    var chkDevice = graphicDevice.Replace(" ", string.Empty);
                    if ((chkDevice.IndexOf("SwitchableGraphics", StringComparison.OrdinalIgnoreCase) >= 0) 
                        || (chkDevice.IndexOf("DynamicGraphics", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        var instanceName = GetInstanceName(WmiClassEvritraGameZone);
                        var ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone
                            , instanceName, "GetIGPUModeStatus", null, "Data");
                        // The number is cast without a range check, so a value with no enum member
                        // is returned as that raw number.
                        status = (GPUModeStatus)uint.Parse(ret);
                    }
                    else if (chkDevice.IndexOf("DiscreteGraphics", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        status = GPUModeStatus.DGPUMode;
                    }
                }
                
                return status;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetGPUMode failed. " + ex.Message);
                return GPUModeStatus.UnKnown;
            }
        }

        /// <summary>
        /// Reads a DWORD policy value from HKLM. A missing key, a missing value, a non-integer
        /// value or any exception all give 0, which IsAllowIOItemToSet treats as no restriction.
        /// </summary>
        public int GetWirelessLANControl()
        {
            try
            {
                using (var rkCAEnhanced = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Evritra\\Consumer Vantage", false))
                {
                    return (rkCAEnhanced?.GetValue("feature.wlan") as int?) ?? 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same rules as GetWirelessLANControl, for the camera value.
        /// </summary>
        public int GetIntegratedCameraControl()
        {
            try
            {
                using (var rkCAEnhanced = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Evritra\\Consumer Vantage", false))
                {
                    return (rkCAEnhanced?.GetValue("feature.camera") as int?) ?? 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same rules as GetWirelessLANControl, for the Bluetooth value.
        /// </summary>
        public int GetBluetoothControl()
        {
            try
            {
                using (var rkCAEnhanced = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Evritra\\Consumer Vantage", false))
                {
                    return (rkCAEnhanced?.GetValue("feature.bluetooth") as int?) ?? 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Decides by ItemControl. 0 allows the write unless the item is a wireless LAN, Bluetooth
        /// or camera item whose policy value is non-zero; 1 refuses; 1000 allows without consulting
        /// policy; any other value refuses. Names match with or without the Access suffix, ignoring
        /// case.
        /// </summary>
        private bool IsAllowIOItemToSet(IOControlItem item)
        {
            if (item == null)
                return false;

            if(item.ItemControl == 0)
            {
                if(string.Compare(item.ItemName, "WirelessLAN", StringComparison.OrdinalIgnoreCase) == 0 
                    || string.Compare(item.ItemName, "WirelessLANAccess", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return GetWirelessLANControl() == 0;
                }

                if (string.Compare(item.ItemName, "Bluetooth", StringComparison.OrdinalIgnoreCase) == 0
                    || string.Compare(item.ItemName, "BluetoothAccess", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return GetBluetoothControl() == 0;
                }

                if (string.Compare(item.ItemName, "IntegratedCamera", StringComparison.OrdinalIgnoreCase) == 0
                    || string.Compare(item.ItemName, "IntegratedCameraAccess", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return GetIntegratedCameraControl() == 0;
                }

                return true;
            }
            else if(item.ItemControl == 1)
            {
                return false;
            }
            else if (item.ItemControl == 1000)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Writes each allowed item with one SetBiosSetting call and commits with one
        /// SaveBiosSettings call only if all of them succeed. Items refused by IsAllowIOItemToSet
        /// are skipped without failing the request. The first rejected or failed item stops the
        /// loop and skips the save, and items already sent are not undone here. An empty item list
        /// goes straight to the save.
        /// </summary>
        public bool SetIOControlItem(IOControlRequest ctrlData)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraSetBiosSetting);
                var ret = string.Empty;
                var retStatus = true;
                foreach (var item in ctrlData.IOControlItems)
                {
                    if (IsAllowIOItemToSet(item))
                    {
                        // Comma and semicolon delimit the parameter built below, so a name or
                        // value containing either is not sent and the whole request fails.
                        if ((item.ItemName ?? string.Empty).IndexOfAny(new char[] { ',', ';' }) >= 0
                            || (item.ItemValue ?? string.Empty).IndexOfAny(new char[] { ',', ';' }) >= 0)
                        {
                            retStatus = false;
                            break;
                        }

                        var param = string.Empty;
                        // The parameter format is name,value; so GraphicsDevice with value X
                        // becomes "GraphicsDevice,X;".
                        param = item.ItemName + "," + item.ItemValue + ";";
                        var setParams = new Dictionary<string, string>()
                        {
                            { "parameter", param }
                        };
                        ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraSetBiosSetting, instanceName, "SetBiosSetting", setParams, "return");
                        LogUtil.Logger.Info("SetIOControlItem Set " + item.ItemName + " result: " + ret + ".");
                        // Only the exact string Success counts; any other text, empty or null,
                        // fails.
                        if (ret != "Success")
                        {
                            retStatus = false;
                            break;
                        }
                    }                    
                }

                if (retStatus)
                {
                    var setParams1 = new Dictionary<string, string>()
                    {
                        { "parameter", ";" }
                    };
                    // The save method belongs to a separate WMI class, so it needs its own
                    // instance lookup.
                    instanceName = GetInstanceName(WmiClassEvritraSaveBiosSetting);
                    ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraSaveBiosSetting, instanceName, "SaveBiosSettings", setParams1, "return");
                    LogUtil.Logger.Info("SetIOControlItem save setting result: " + ret + ".");
                    return (ret == "Success");
                }

                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent SetIOControlItem failed. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills ItemControl from the matching policy value for wireless LAN, Bluetooth and camera
        /// names, with or without Access and ignoring case. Other items keep their existing
        /// ItemControl.
        /// </summary>
        public void GetIOItemControl(IOControlItem item)
        {
            if (string.Compare(item.ItemName, "WirelessLAN", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(item.ItemName, "WirelessLANAccess", StringComparison.OrdinalIgnoreCase) == 0)
            {
                item.ItemControl = GetWirelessLANControl();
            }
            else if(string.Compare(item.ItemName, "Bluetooth", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(item.ItemName, "BluetoothAccess", StringComparison.OrdinalIgnoreCase) == 0)
            {
                item.ItemControl = GetBluetoothControl();
            }
            else if (string.Compare(item.ItemName, "IntegratedCamera", StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(item.ItemName, "IntegratedCameraAccess", StringComparison.OrdinalIgnoreCase) == 0)
            {
                item.ItemControl = GetIntegratedCameraControl();
            }
        }

        /// <summary>
        /// Builds at most one item per known name, in the order of the two name arrays, from the
        /// first setting entry whose text before the first comma matches that name ignoring case.
        /// Only the second comma-separated field becomes ItemValue, so "WirelessLAN,Enable,x" gives
        /// "Enable". On an exception, the items gathered so far are still returned.
        /// </summary>
        public IOControlItem[] GetIOControlItems()
        {
            var result = new List<IOControlItem>();
            try
            {
                var sqlStr = "SELECT * FROM Evritra_BiosSetting";
                var retSet = _wmiProvider.QueryData(WmiNamespace, sqlStr, "CurrentSetting");
                if (retSet != null && retSet.Count > 0)
                {
                    var checkItems = new List<string>();
                    checkItems.AddRange(_smbIOControlItems);
                    checkItems.AddRange(_tpeIOControlItems);

                    foreach (var item in checkItems)
                    {
                        foreach (var item1 in retSet)
                        {
                            string[] parts = item1.Split(new char[] { ',' });
                            if (parts != null && parts.Length > 1 && string.Compare(parts[0], item, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                var item2 = new IOControlItem
                                {
                                    ItemName = parts[0],
                                    ItemValue = parts[1]
                                };
                                GetIOItemControl(item2);
                                result.Add(item2);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetIOControlItems failed. " + ex.Message);
            }

            return result.ToArray();
        }

        public BiosSettings GetFnCtrlSwap()
        {
            return GetAssistantValue(FunctionID.FnCtrlSwap);
        }

        /// <summary>
        /// Sends "1" when FnCtrlSwaped is true, else "0". The returned settings carry only the
        /// command status, not the new state.
        /// </summary>
        public BiosSettings SetFnCtrlSwap(BiosSettings bs)
        {
            var val = string.Format("{0}", bs.FnCtrlSwaped ? 1 : 0);
            return SetAssistantValue(FunctionID.FnCtrlSwap, val);
        }

        public BiosSettings GetSuperBoost()
        {
            return GetAssistantValue(FunctionID.SuperBoost);
        }

        /// <summary>
        /// Same pattern as SetFnCtrlSwap, driven by SuperBoostEnabled.
        /// </summary>
        public BiosSettings SetSuperBoost(BiosSettings bs)
        {
            var val = string.Format("{0}", bs.SuperBoostEnabled ? 1 : 0);
            return SetAssistantValue(FunctionID.SuperBoost, val);
        }

        /// <summary>
        /// Decodes the capability word bit by bit. For 0x8000000D, bit 0 gives SupportSuperMode
        /// true, bits 1–2 (0xD &amp; 0x6 = 4, shifted right 1) give SupportGPUMode 2, bit 3 gives
        /// SupportFnCtrlSwap true and bit 31 gives CommandStatus true. Any failure returns only
        /// CommandStatus false.
        /// </summary>
        public BiosCapability GetBiosCapability()
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraBiosAssistant);
                var ret =_wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraBiosAssistant, instanceName, "GetCapabilityValue", null, "Data");
                LogUtil.Logger.Info("WmiAgent GetBiosCapability WMI return: " + ret);
                var ui32 = uint.Parse(ret);
                var bc = new BiosCapability
                {
                    SupportSuperMode = (ui32 & 0x1) == 1,
                    SupportGPUMode = (ui32 & 0x6) >> 1,
                    SupportFnCtrlSwap = (ui32 & 0x8) == 8,
                    CommandStatus = (ui32 & 0x80000000) == 0x80000000,
                };
                return bc;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetBiosCapability failed. " + ex.Message);
                var bc = new BiosCapability
                {
                    CommandStatus = false
                };
                return bc;
            }
        }

        /// <summary>
        /// Reads the first PasswordState value, and bit 1 decides the result: 3 or 2 gives true, 1
        /// gives false. An empty result makes ret[0] throw, which ends with CommandStatus false.
        /// </summary>
        public BiosSettings CheckBiosPasswordSet()
        {
            try
            {
                var sqlStr = "SELECT * FROM Evritra_BiosPasswordSettings";
                var ret = _wmiProvider.QueryData(WmiNamespace, sqlStr, "PasswordState");
                uint PasswordState = Convert.ToUInt32(ret[0]);
                var bs = new BiosSettings
                {
                    CommandStatus = true,
                    PasswordState = (PasswordState & 0x2) == 0x2,
                };               
                return bs;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent CheckBiosPasswordSet failed. " + ex.Message);
                var bs = new BiosSettings
                {
                    CommandStatus = false
                };
                return bs;
            }
        }

        /// <summary>
        /// Passes status to the game-zone NotifyDGPUStatus method. The result is only logged, and
        /// failures are logged and swallowed.
        /// </summary>
        public void NotifyDGPUStatus(uint status)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraGameZone);
                var setParams1 = new Dictionary<string, string>()
                {
                    { "status", string.Format("{0}", status) }
                };
                var ret = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone, instanceName, "NotifyDGPUStatus", setParams1, "Data");
                LogUtil.Logger.Info("WmiAgent NotifyDGPUStatus result: " + ret + ".");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent NotifyDGPUStatus failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the game-zone class for the discrete GPU hardware ID, hands it to
        /// BiosHelper.CheckDGPUExist, and notifies firmware with 1 or 0 based on that answer.
        /// </summary>
        private void InitDGPUStatus()
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraGameZone);
                var gpuHWId = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraGameZone, instanceName, "GetDGPUHWId", null, "Data");
                LogUtil.Logger.Info("WmiAgent InitDGPUStatus gpuHWId: " + gpuHWId + ".");
                var dGPUExist = BiosHelper.CheckDGPUExist(gpuHWId);
                LogUtil.Logger.Info(string.Format("WmiAgent InitDGPUStatus dGPUExist: {0}.", dGPUExist));
                NotifyDGPUStatus((uint)(dGPUExist ? 1 : 0));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent InitDGPUStatus failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one assistant value indexed by the numeric FunctionID. Bit 31 is the command
        /// status and bit 0 the feature state, so 0x80000001 gives CommandStatus true with the flag
        /// on, and 0x00000001 gives CommandStatus false with the flag on. Function IDs not handled
        /// in the switch get only CommandStatus.
        /// </summary>
        private BiosSettings GetAssistantValue(FunctionID functionID)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraBiosAssistant);
                var setParams = new Dictionary<string, string>()
                {
                    { "IndexData", string.Format("{0}", (uint)functionID) }
                };
                var retStr = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraBiosAssistant, instanceName, "GetValue", setParams, "Data");
                uint ret = uint.Parse(retStr);
                var bs = new BiosSettings
                {
                    CommandStatus = (ret & 0x80000000) == 0x80000000,
                };
                switch (functionID)
                {
                    case FunctionID.FnCtrlSwap:
                        bs.FnCtrlSwaped = (ret & 0x1) == 1;
                        break;
                    case FunctionID.SuperBoost:
                        bs.SuperBoostEnabled = (ret & 0x1) == 1;
                        break;
                }

                return bs;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetAssistantValue failed. " + ex.Message);
                var bs = new BiosSettings
                {
                    CommandStatus = false
                };
                return bs;
            }
        }

        /// <summary>
        /// Writes val under the numeric FunctionID and reads the ReturnData output rather than Data
        /// as GetValue does; only bit 31 of the result is reported. A null val is sent as an empty
        /// string.
        /// </summary>
        private BiosSettings SetAssistantValue(FunctionID functionID, string val)
        {
            try
            {
                var instanceName = GetInstanceName(WmiClassEvritraBiosAssistant);
                var setParams = new Dictionary<string, string>()
                {
                    { "IndexData", string.Format("{0}", (uint)functionID) },
                    { "ValueData", val ?? string.Empty}
                };
                var retStr = _wmiProvider.CallMethod(WmiNamespace, WmiClassEvritraBiosAssistant, instanceName, "SetValue", setParams, "ReturnData");
                uint ret = uint.Parse(retStr);
                var bs = new BiosSettings
                {
                    CommandStatus = (ret & 0x80000000) == 0x80000000,
                };
                return bs;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent SetAssistantValue failed. " + ex.Message);
                var bs = new BiosSettings
                {
                    CommandStatus = false
                };
                return bs;
            }
        }

        /// <summary>
        /// Returns the InstanceName of the first instance of className. No instance or any error
        /// gives an empty string, which WmiProvider.CallMethod turns into a path of the bare class
        /// name.
        /// </summary>
        private string GetInstanceName(string className)
        {
            try
            {
                var sqlStr = "SELECT * FROM " + className;
                var retStr = _wmiProvider.QueryData(WmiNamespace, sqlStr, "InstanceName");
                if (retStr != null && retStr.Count > 0)
                {
                    return retStr[0];
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WmiAgent GetInstanceName failed. " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Every query and method call in this class uses this namespace.
        /// </summary>
        private const string WmiNamespace = "root\\WMI";
        private const string WmiClassEvritraBiosSetting = "Evritra_BiosSetting";
        private const string WmiClassEvritraGameZone = "EVRITRA_GAMEZONE_DATA";
        private const string WmiClassEvritraSetBiosSetting = "Evritra_SetBiosSetting";
        private const string WmiClassEvritraSaveBiosSetting = "Evritra_SaveBiosSettings";
        private const string WmiClassEvritraBiosAssistant = "EVRITRA_BIOS_ASSISTANT";
        private const string WmiClassGetBiosSelections = "Evritra_GetBiosSelections";
        private const string WmiClassBiosPasswordSettings = "Evritra_BiosPasswordSettings";
    }
}
