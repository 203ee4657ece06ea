/*
 * Finds which configured HID keyboard is attached and reads or writes its backlight through the
 * keyboard core library. The private constructor loads a machine list from an XML file beside the
 * assembly, but only when the file's trust check reports Valid. Initialize then walks that list
 * and keeps the first entry whose vendor and product IDs the keyboard control reports as
 * connected. The get and set methods refuse to run unless that match succeeded, and they build the
 * HID request from the matched entry. Failures, including thrown exceptions, come back as a false
 * return instead of propagating.
 */
using Keyboard_Core;
using Keyboard_Core.Interfaces;
using Evritra.CertificateValidation;
using ThinkKeyboardAddin.PayloadTypes;
using Vantage.Diagnostics.Framework.HAL.Devices;
using System;
using System.IO;
using System.Xml.Serialization;

namespace ThinkKeyboardAddin
{
    /// <summary>
    /// Instance structuction.
    /// </summary>
    public class HIDKeyboardControl: IHidKeyboardControl
    {
        /// <summary>
        /// This lock guards the double-checked creation in Instance; marking the instance field
        /// volatile keeps another thread from seeing a partly built object.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static volatile HIDKeyboardControl instance;
        /// <summary>
        /// This flag is true only after Initialize found a connected machine, and every public
        /// operation checks it first.
        /// </summary>
        private bool _bInitHidKeyboard;
        private readonly string _hidKBDMachinesCfgFileName = "HIDKbdInfo.xml";
        /// <summary>
        /// Holds the whole list read by Load; it is null when the file was missing, failed its
        /// trust check or could not be deserialized, and in that case Initialize returns false.
        /// </summary>
        private HIDKbdMachineList _hidKbdMachineList;
        /// <summary>
        /// Initialize clears this before each scan, so a stale match never survives a rescan that
        /// finds nothing.
        /// </summary>
        private HIDKbdMachine _hidKbdMachine;
        private KeyboardControl _kbdControl;

        /// <summary>
        /// Singleton object.
        /// </summary>
        public static HIDKeyboardControl Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new HIDKeyboardControl();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Check if there is any supported HID Keyboard machine.
        /// </summary>
        public bool HidKeyboardMachine
        {
            // Reading this property has side effects: it rescans for a connected keyboard and
            // overwrites the stored match and flag. A keyboard plugged in later can therefore be
            // picked up, and one that was removed makes later get/set calls fail. The XML list
            // itself is not reloaded; only the device scan repeats.
            get
            {
                _bInitHidKeyboard = Initialize();
                return _bInitHidKeyboard;
            }
        }

        /// <summary>
        /// constructor of HidKeyboardControl
        /// </summary>
        private HIDKeyboardControl()
        {
            _kbdControl = new KeyboardControl();
            // If Load fails, the flag stays false until HidKeyboardMachine is read.
            if (Load())
            {
                _bInitHidKeyboard = Initialize();
            }
        }

        /// <summary>
        /// Get hid keyboard back light status.
        /// </summary>
        /// <param name="nStatus">Status of keyboard back light. Mapping is as same as Hid Control addin.</param>
        /// <returns>Returns true if we get keyboard back light status.</returns>
        public bool GetKeyboardBackLightStatus(out int nStatus)
        {
            bool bOperationResult = false;
            nStatus = 0;

            if (!_bInitHidKeyboard)
            {
                return false;
            }

            if (_kbdControl == null)
            {
                return false;
            }

            try
            {
                // If the matched entry lacks a GetBacklightSetting or SetBacklightSetting element,
                // these reads throw, and the catch turns that into false.
                var nHidKbdData = new HidKbdData
                {
                    VendorID = _hidKbdMachine.VendorId,
                    ProductID = _hidKbdMachine.ProductId,
                    GetHidUsagePage = _hidKbdMachine.GetBacklightSetting.UsagePage,
                    GetHidUsage = _hidKbdMachine.GetBacklightSetting.Usage,
                    SetHidUsagePage = _hidKbdMachine.SetBacklightSetting.UsagePage,
                    SetHidUsage = _hidKbdMachine.SetBacklightSetting.Usage,
                };

                // nStatus enters as 0 by ref, so the caller sees 0 unless the core call writes it.
                bOperationResult = _kbdControl.GetKeyboardBackLightStatus(ref nStatus, ref nHidKbdData);
            }
            catch (Exception)
            {
                bOperationResult = false;
            }

            return bOperationResult;
        }

        /// <summary>
        /// Reports the matched entry's Level attribute as the integer of the BacklightMaxLevelType
        /// member it names, without contacting the device. Parsing ignores case, so "nocapability"
        /// yields NoCapability. A missing or empty attribute returns false. A name matching no
        /// member makes Enum.Parse throw, which also returns false with level 0.
        /// </summary>
        public bool GetKeyboardBackLightLevel(out int level) {
            bool result = true;
            level = 0;

            if (!_bInitHidKeyboard)
            {
                return false;
            }
            try
            {
                if (_hidKbdMachine.Level == null || string.IsNullOrEmpty(_hidKbdMachine.Level))
                {
                    return false;
                }
                var blMaxLevel = BacklightMaxLevelType.NoCapability;
                blMaxLevel = (BacklightMaxLevelType)Enum.Parse(typeof(BacklightMaxLevelType), _hidKbdMachine.Level, true);
                level = (int)blMaxLevel;
            }
            catch (Exception) {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Set hid keyboard back light status.
        /// </summary>
        /// <param name="nStatus">Status of keyboard back light. Mapping is as same as Hid Control addin.</param>
        /// <returns>Returns true if we set keyboard back light status.</returns>
        public bool SetKeyboardBacklightStatus(int nStatus)
        {
            bool operationResult = true;

            if (!_bInitHidKeyboard)
            {
                return false;
            }

            if (_kbdControl == null)
            {
                return false;
            }

            try
            {
                var nHidKbdData = new HidKbdData
                {
                    VendorID = _hidKbdMachine.VendorId,
                    ProductID = _hidKbdMachine.ProductId,
                    GetHidUsagePage = _hidKbdMachine.GetBacklightSetting.UsagePage,
                    GetHidUsage = _hidKbdMachine.GetBacklightSetting.Usage,
                    SetHidUsagePage = _hidKbdMachine.SetBacklightSetting.UsagePage,
                    SetHidUsage = _hidKbdMachine.SetBacklightSetting.Usage,
                };

                operationResult = _kbdControl.SetKeyboardBackLightStatus(nStatus, ref nHidKbdData);
            }
            catch (Exception)
            {
                operationResult = false;
            }

            return operationResult;
        }

        /// <summary>
        /// Load xml file about hid keyboard.
        /// </summary>
        /// <returns>Returns true if we load file successfully.</returns>
        private bool Load()
        {
            bool bLoadResult = false;
            try
            {
                XmlSerializer xmlObj = new XmlSerializer(typeof(HIDKbdMachineList));

                // If AssemblyDirectory returns empty, this becomes "\HIDKbdInfo.xml", which is
                // relative to the current drive's root.
                string strFilePath = KeyboardHelper.AssemblyDirectory + @"\" + _hidKBDMachinesCfgFileName;

                // With any status other than Valid, the file is never read, the list stays null
                // and Load returns false.
                var trustStatus = new XMLFileValidator().GetTrustStatus(strFilePath);
                if (trustStatus == TrustStatus.Valid)
                {
                    using (StreamReader rea = new StreamReader(strFilePath))
                    {
                        HIDKbdMachineList result = (HIDKbdMachineList)xmlObj.Deserialize(rea);
                        if (result != null)
                        {
                            _hidKbdMachineList = result;
                            bLoadResult = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                bLoadResult = false;
            }

            return bLoadResult;
        }

        /// <summary>
        /// Initialize the instance,it should be run later on Load function.
        /// </summary>
        /// <returns>Initializes is success or not.</returns>
        private bool Initialize()
        {
            bool bInitialize = false;
            _hidKbdMachine = null;

            try
            {
                if (_kbdControl == null)
                {
                    return false;
                }

                if (_hidKbdMachineList != null)
                {
                    // Order in the XML matters: the first entry reported connected wins, even if
                    // later entries would match too. A document with no HIDKbdMachine elements
                    // leaves Items null, which throws here and is caught as a failed
                    // initialization.
                    foreach (HIDKbdMachine tempKBDMachine in _hidKbdMachineList.Items)
                    {
                        HidKbdData hidKbd = new HidKbdData();
                        hidKbd.VendorID = tempKBDMachine.VendorId;
                        hidKbd.ProductID = tempKBDMachine.ProductId;

                        // Check if there is any connected device
                        if (_kbdControl.IsHidKBDConnected(ref hidKbd))
                        {
                            _hidKbdMachine = tempKBDMachine;
                            break;
                        }
                    }

                    bInitialize = _hidKbdMachine != null;
                }
            }
            catch (Exception)
            {
                bInitialize = false;
            }

            return bInitialize;
        }
    }
}
