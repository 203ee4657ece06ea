/*
 * Reads and sets the keyboard backlight through three sources tried in a fixed order: IOCTLs to
 * PMDASL.PMDriver in the MLCG/MLCS word format, then the KBAG/KBAS IOCTL pair, then the LPlatSvc
 * service and its registry parameters. MLCGRESULT and MLCSRESULT unpack the 32-bit words that come
 * back from the driver, and MLCS_ARG packs a request word by OR-ing fields into it. Each public
 * KeyboardLight method moves on to the next source only when the previous one returns false, or,
 * for levels, reports no capability. Every helper catches exceptions and turns them into false. No
 * state is kept between calls: each driver-based helper creates a new PMDASL.PMDriver and re-reads
 * the current word.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Keyboard_Core
{
    /// <summary>
    /// This is compared with MLCGRESULT.InterfaceGeneration, which is a single bit (bit 30), so
    /// only 0 and 1 can occur; 1 triggers the extra interface-version query in GetLevelByMLCG.
    /// </summary>
    internal enum MLCG_INTERFACE : uint
    {
        MLCG_LEGACY = 0,
        MLCG_EXTENDED = 0x1,

    }

    /// <summary>
    /// This is the whole 32-bit word returned by the interface-version query, and GetLevelByMLCG
    /// tests it for equality, so any other value counts as no match, including the 0 left when the
    /// query fails.
    /// </summary>
    internal enum MLCG_INTERFACE_VERSION : uint
    {
        MLCG_RED_WHITE = 0x1000001,
    }

    /// <summary>
    /// These are the values of the 4-bit current-level field; they equal the KBDLIGHT_STATUS values
    /// one to one, which is why status and level are cast to each other as plain numbers in both
    /// directions.
    /// </summary>
    internal enum MLCG_LEVEL : uint
    {
        MLCG_LEVEL_OFF = 0,
        MLCG_LEVEL_1 = 1,
        MLCG_LEVEL_2 = 2,
        MLCG_AUTO = 3,
    }

    //keyboard backlight level
    public enum KBDLIGHT_LEVEL
    {
        /// <summary>
        /// GetLevel treats KBDLIGHT_NO_CAPABILITY as the signal to try the next source, so a source
        /// that answers with it is handled the same as one that failed.
        /// </summary>
        KBDLIGHT_NO_CAPABILITY = 0,
        KBDLIGHT_MAX_LEVEL_IS_L1 = 1,
        KBDLIGHT_MAX_LEVEL_IS_L2 = 2,
        KBDLIFHT_MAX_LEVEL_IS_L2_REDWHITE = 3
    }

    //keyboard backlight status

    public enum KBDLIGHT_STATUS
    {
        /// <summary>
        /// These numbers are passed to every source unchanged: MLCS and KBAS take them as the level
        /// number, and the LPlatSvc path adds 147, so OFF to AUTO become custom commands 147 to
        /// 150.
        /// </summary>
        KBDLIGHT_STAUTS_OFF = 0,
        KBDLIGHT_STAUTS_ON_L1 = 1,
        KBDLIGHT_STAUTS_ON_L2 = 2,
        KBDLIGHT_STATUS_AUTO = 3
    }

    /// <summary>
    /// Only the constructor decodes the word; the setters just overwrite the stored field.
    /// MaxThinkLightLevel, Reserve and ErrorState have no mask here, so they stay 0 unless they are
    /// assigned.
    /// </summary>
    public class MLCGRESULT
    {
        private uint m_currentBacklightLevel;
        private uint m_currentThinkLightLevel;
        private uint m_maxBacklightLevel;
        private uint m_maxThinkLightLevel;
        private uint m_currentEnableState;
        private uint m_physicalPresence;
        private uint m_UEVersion;
        private uint m_CurrentCycleMode;
        private uint m_automaticModeCapability;
        private uint m_automaticModeFlag;
        private uint m_CurrentBacklightMode;
        private uint m_Reserve;
        private uint m_interfaceGeneration;
        private uint m_ErrorState;

        /// <summary>
        /// The masks and the constructor's shifts define the layout: bits 0-3 current backlight
        /// level, 4-7 ThinkLight level, 8-11 maximum backlight level, 16-17 enable state, 18-19
        /// physical presence, 20 auto-mode capability, 21 cycle mode, 22 auto-mode flag, 23-24 UE
        /// version, 25 backlight mode and 30 interface generation. Bits 12-15, 26-29 and 31 are not
        /// decoded.
        /// </summary>
        private const uint CURRENT_BACKLIGHT_LEVEL = 0x0F;
        private const uint CURRENT_THINKLIGHT_LEVEL = 0xF0;
        private const uint MAX_BACKLIGHT_LEVEL = 0xF00;
        private const uint CURRENT_ENABLED_STATE = 0x30000;
        private const uint PHYSICAL_PRESENCE = 0xC0000;
        private const uint AUTOMODE_CAPABILITY = 0x100000;
        private const uint CURRENT_CYCLE_MODE = 0x200000;
        private const uint AUTOMODE_FLAG = 0x400000;
        private const uint UE_VERSION = 0x1800000;
        private const uint CURRENT_BACKLIGHT_MODE = 0x2000000;
        private const uint INTERFACE_GENERATIION = 0x40000000;

        /// <summary>
        /// For example, rawdata 0x00850212 gives current level 2, ThinkLight level 1, maximum level
        /// 2, enable state 1, physical presence 1 and UE version 1; the auto-mode, cycle,
        /// backlight-mode and generation fields are all 0.
        /// </summary>
        public MLCGRESULT(uint rawdata)
        {
            m_currentBacklightLevel = (rawdata & CURRENT_BACKLIGHT_LEVEL);
            m_currentThinkLightLevel = (rawdata & CURRENT_THINKLIGHT_LEVEL) >> 4;
            m_maxBacklightLevel = (rawdata & MAX_BACKLIGHT_LEVEL) >> 8;
            m_currentEnableState = (rawdata & CURRENT_ENABLED_STATE) >> 16;
            m_physicalPresence = (rawdata & PHYSICAL_PRESENCE) >> 18;
            m_automaticModeCapability = (rawdata & AUTOMODE_CAPABILITY) >> 20;
            m_CurrentCycleMode = (rawdata & CURRENT_CYCLE_MODE) >> 21;
            m_automaticModeFlag = (rawdata & AUTOMODE_FLAG) >> 22;
            m_UEVersion = (rawdata & UE_VERSION) >> 23;
            m_CurrentBacklightMode = (rawdata & CURRENT_BACKLIGHT_MODE) >> 25;
            m_interfaceGeneration = (rawdata & INTERFACE_GENERATIION) >> 30;

        }

        public uint CurrentBacklightLevel
        {
            get
            {
                return m_currentBacklightLevel;
            }
            set
            {
                m_currentBacklightLevel = value;
            }
        }
        public uint CurrentThinkLightLevel
        {
            get
            {
                return m_currentThinkLightLevel;
            }
            set
            {
                m_currentThinkLightLevel = value;
            }
        }
        public uint MaxBacklightLevel
        {
            get
            {
                return m_maxBacklightLevel;
            }
            set
            {
                m_maxBacklightLevel = value;
            }
        }
        public uint MaxThinkLightLevel
        {
            get
            {
                return m_maxThinkLightLevel;
            }
            set
            {
                m_maxThinkLightLevel = value;
            }
        }
        public uint CurrentEnableState
        {
            get
            {
                return m_currentEnableState;
            }
            set
            {
                m_currentEnableState = value;
            }
        }
        public uint PhysicalPresence
        {
            get
            {
                return m_physicalPresence;
            }
            set
            {
                m_physicalPresence = value;
            }
        }
        public uint AutoModeCapability
        {
            get
            {
                return m_automaticModeCapability;
            }
            set
            {
                m_automaticModeCapability = value;
            }

        }
        public uint AutoModeFlag
        {
            get
            {
                return m_automaticModeFlag;
            }
            set
            {
                m_automaticModeFlag = value;
            }

        }
        public uint UEVersion
        {
            get
            {
                return m_UEVersion;
            }
            set
            {
                m_UEVersion = value;
            }
        }
        public uint CurrentCycleMode
        {
            get
            {
                return m_CurrentCycleMode;
            }
            set
            {
                m_CurrentCycleMode = value;
            }
        }
        public uint CurrentBacklightMode
        {
            get
            {
                return m_CurrentBacklightMode;
            }
            set
            {
                m_CurrentBacklightMode = value;
            }
        }
        public uint Reserve
        {
            get
            {
                return m_Reserve;
            }
            set
            {
                m_Reserve = value;
            }
        }
        public uint InterfaceGeneration
        {
            get
            {
                return m_interfaceGeneration;
            }
            set
            {
                m_interfaceGeneration = value;
            }
        }
        public uint ErrorState
        {
            get
            {
                return m_ErrorState;
            }
            set
            {
                m_ErrorState = value;
            }
        }

    }

    /// <summary>
    /// Only bit 31 of the reply word is kept, and SetStatusByMLCG treats ErrorState 1 (for example
    /// from 0x80000000) as failure whatever the lower bits hold.
    /// </summary>
    public class MLCSRESULT
    {
        private uint m_ErrorState;
        private const uint ERRORSTATE = 0x80000000;

        public MLCSRESULT(uint rawdata)
        {
            m_ErrorState = (rawdata & ERRORSTATE) >> 31;
        }

        public uint ErrorState
        {
            get
            {
                return m_ErrorState;
            }
            set
            {
                m_ErrorState = value;
            }
        }
    }

    /// <summary>
    /// Each assigned value is OR-ed into one accumulator that starts at 0, so assigning a property
    /// twice merges bits instead of replacing them. Every getter returns the whole word, not its
    /// own field.
    /// </summary>
    public class MLCS_ARG
    {

        private uint m_MLCGArg;
        /// <summary>
        /// Backlight level starts at bit 0, ThinkLight level at 4, cycle mode at 10 and backlight
        /// mode at 11. Nothing masks the inputs, so a value wider than its slot spills into the
        /// next one; a backlight level of 0x12, for example, also sets ThinkLight bit 4.
        /// </summary>
        private int RequestThinkLightLevelBitPosition = 4;
        private int RequestCycleModeBitPosition = 10;
        private int RequestBacklightModeBitPosition = 11;


        public MLCS_ARG()
        {
            m_MLCGArg = 0;
        }

        public uint RequestBacklightLevel
        {
            get
            {
                return m_MLCGArg;
            }
            set
            {
                try
                {
                    // The level is not shifted, so it lands in bits 0-3 of the word.
                    m_MLCGArg |= value;
                }
                catch (System.Exception ex)
                {
                }


            }
        }
        public uint RequestThinkLightLevel
        {
            get
            {
                return m_MLCGArg;
            }
            set
            {
                m_MLCGArg |= (value << RequestThinkLightLevelBitPosition);
            }
        }
        public uint RequestCycleMode
        {
            get
            {
                return m_MLCGArg;
            }
            set
            {
                m_MLCGArg |= (value << RequestCycleModeBitPosition);
            }
        }
        public uint RequestBacklightMode
        {
            get
            {
                return m_MLCGArg;
            }
            set
            {
                m_MLCGArg |= (value << RequestBacklightModeBitPosition);
            }
        }

        /// <summary>
        /// For example, SetStatusByMLCG with level 2, ThinkLight 1 and cycle mode 1 builds 2 | (1
        /// &lt;&lt; 4) | (1 &lt;&lt; 10) = 0x412.
        /// </summary>
        public uint Arg
        {
            get
            {
                return m_MLCGArg;
            }
        }

    }


    /// <summary>
    /// GetLevel, GetStatus, SetStatus and GetAutobacklightCapability are the entry points, and each
    /// chains the private per-source helpers below, reporting failure only through its bool result.
    /// </summary>
    public class KeyboardLight
    {
        #region
        #region Keyboard BackLight IOCTL Code
        /// <summary>
        /// These codes are passed unchanged as the control-code argument of SendIOCTLToPMDriver,
        /// and both get codes are sent with argument 0 except for the interface-version query.
        /// </summary>
        private const uint CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL = 0x00009A0;

        private const uint CTL_CODE_SET_MULTIPLE_LIGHT_CONTROL = 0x00009A1;

        private const uint CTL_CODE_GET_KEYBOARD_BACKLIGHT_CONTROL = 0x00000998;

        private const uint CTL_CODE_SET_KEYBOARD_BACKLIGHT_CONTROL = 0x00000999;


        /// <summary>
        /// This is sent as the argument of the get-multiple-light-control IOCTL instead of 0, and
        /// the word that comes back is used as a raw interface version, not decoded by MLCGRESULT.
        /// </summary>
        private const uint ARG_CONTROL_GET_INTERFACE_VERSION = 0x01000000; // query interface version

        /// <summary>
        /// This is bit 0 of the two-bit PhysicalPresence and CurrentEnableState fields, and the
        /// MLCG paths need both fields to have it set before they read or write.
        /// </summary>
        private const uint MLCG_BACKLIGHT = 0x01;

        ///////////////////////////////////////////////////////////////////
        //Set BacklightMode flag
        private const uint BacklightModeAutoModeON = 0x01;
        private const uint BacklightModeAutoModeOFF = 0x00;
        ////////////////////////////////////////////////////////////////////

        private const int MLCG_FIRST_UE_VERSION = 1;
        /// <summary>
        /// Together with the first UE version, this is one of the two values
        /// IsFirstOrSecondUEGeneration accepts; the field is two bits wide, so 0 and 3 are the
        /// values it rejects.
        /// </summary>
        private const int MLCG_SECOND_UE_VERSION = 2;
        /// <summary>
        /// This is compared with MLCSRESULT.ErrorState, which holds only bit 31, so a match means
        /// that bit was set.
        /// </summary>
        private const int MLCS_ERROR_STATE_FAIL = 1;
        private const int MLCG_BACKLIGHT_AUTOMODE_ON = 0x01;
        /// <summary>
        /// GetLevelByLPlatSvc tests this against bit 0 of the KeyboardLightControlCapability
        /// registry value.
        /// </summary>
        private const int MLCG_AUTO_BACKLIGHT_CAPABLE = 0x01;
        #endregion

        /// <summary>
        /// This key lives under HKEY_LOCAL_MACHINE. If it is missing, the LPlatSvc level read
        /// reports no capability and the status read reports OFF, and both still return true.
        /// </summary>
        private const string REG_LPLATSVC_ROOT =
            "SYSTEM\\CurrentControlSet\\Services\\LPlatSvc\\Parameters\\AutomaticKeyboardLight";

        private const string REG_KEYBOARD_CONTROL = "KeyboardLightControlCapability";
        //the keyboard backlight capability given by ACPI node is determinative.
        //registry keyboard capability is only for level value in UI  or others

        private const string REG_OPTION_ATTACHED = "OptionKeyboardAttachStatus";
        /// <summary>
        /// This value is read as a KBDLIGHT_STATUS number; if it is missing, Convert.ToUInt32
        /// yields 0, which is OFF.
        /// </summary>
        private const string REG_CURRENT_STATUS = "CurrentLightLevelSetting";
        #endregion

        #region Get keyboard capability
        /*autobacklightcapability*/

        //judge the keyboard's capability
        public bool GetAutobacklightCapability()
        {
            // The result comes only from the UE version check; no auto-mode bit is consulted, and
            // any failure to reach the driver gives false.
            bool retVal = false;
            try
            {
                retVal = IsFirstOrSecondUEGeneration();
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Sends one get-multiple-light-control query and returns true only when the two-bit UE
        /// version field is 1 or 2. For example, raw word 0x00800000 has UE version 1 and gives
        /// true, while 0x01800000 has 3 and gives false.
        /// </summary>
        private bool IsFirstOrSecondUEGeneration()
        {
            bool retVal = false;
            try
            {
                uint outBuffer = 0;
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL))
                    {
                        return false;
                    }

                    MLCGRESULT mlcgResult = new MLCGRESULT(outBuffer);

                    retVal = ((mlcgResult.UEVersion == MLCG_FIRST_UE_VERSION || mlcgResult.UEVersion == MLCG_SECOND_UE_VERSION) ? true : false);  //Should be 1 or 2
                }

            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        /*get level */

        public bool GetLevel(out KBDLIGHT_LEVEL level)
        {
            // The sources are tried in the order MLCG, KBAG, LPlatSvc, and one wins only if it
            // succeeds and reports something other than KBDLIGHT_NO_CAPABILITY. When all of them
            // fall through, false is returned and level holds the last helper's answer, which is
            // KBDLIGHT_NO_CAPABILITY.
            bool retVal = false;
            level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;

            if (GetLevelByMLCG(out level) && level != KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY)
            {
                return true;
            }
            if (GetLevelByKBAG(out level) && level != KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY)
            {
                return true;
            }
            if (GetLevelByLPlatSvc(out level) && level != KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY)
            {
                return true;
            }
            return retVal;

        }

        #endregion 

        //get status
        #region Get / Set keyboard status
        public bool GetStatus(out KBDLIGHT_STATUS status)
        {
            bool retVal = false;
            status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;

            try
            {

                // Unlike GetLevel, a status source wins as soon as it returns true, whatever
                // status it reports. GetStatusByLPlatSvc returns true unless the registry read
                // throws, so the final false is reached only in that case.
                if (GetStatusByMLCG(out status))
                {
                    return true;
                }
                if (GetStatusByKBAG(out status))
                {
                    return true;
                }

                if (GetStatusByLPlatSvc(out status))
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }

            return retVal;
        }

        public bool SetStatus(KBDLIGHT_STATUS status)
        {
            bool retVal = false;
            try
            {
                // Writing stops at the first source that reports success; a source that refuses,
                // for example for lack of presence or software control, lets the next one try.
                if (SetStatusByMLCG(status))
                {
                    return true;
                }
                if (SetStatusByKBAG(status))
                {
                    return true;
                }
                if (SetStatusByLPlatSvc(status))
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;

        }
        #endregion //Get / Set keyboard status

        #region
        //set backlight level by MLCG
        private bool SetStatusByMLCG(KBDLIGHT_STATUS status)
        {
            // retVal starts as true, so success is the default and each failing step returns false
            // early.
            bool retVal = true;

            try
            {
                uint outBuffer = 0;
                uint intOffBuffer = 0;

                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    // The current word has to be read first because the set word must carry the
                    // current ThinkLight level and cycle mode; this way they are re-sent unchanged
                    // instead of as 0.
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL))
                    {
                        return false;
                    }

                    MLCGRESULT mlcgbuffer = new MLCGRESULT(outBuffer);

                    bool bPhysicalPresence = ((mlcgbuffer.PhysicalPresence & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    bool bCurrentEnableState = ((mlcgbuffer.CurrentEnableState & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    // Both bit-0 flags must be set; otherwise the method returns false and
                    // SetStatus falls through to KBAG.
                    if (!(bPhysicalPresence && bCurrentEnableState))
                    {
                        return false;
                    }
                    MLCS_ARG mlcsArg = new MLCS_ARG();
                    // The status number goes in as the level, with the same numbering as
                    // MLCG_LEVEL from OFF 0 to AUTO 3; RequestBacklightMode is never assigned, so
                    // bit 11 is always 0 in this request.
                    mlcsArg.RequestBacklightLevel = (uint)status;
                    mlcsArg.RequestThinkLightLevel = mlcgbuffer.CurrentThinkLightLevel;
                    mlcsArg.RequestCycleMode = mlcgbuffer.CurrentCycleMode;

                    // The reply goes into its own buffer, not the read buffer, and only its bit 31
                    // is examined.
                    if (!pmdriver.SendIOCTLToPMDriver(mlcsArg.Arg, ref intOffBuffer, CTL_CODE_SET_MULTIPLE_LIGHT_CONTROL))
                    {
                        return false;
                    }
                    MLCSRESULT mlcsbuffer = new MLCSRESULT(intOffBuffer);
                    if ((int)mlcsbuffer.ErrorState == MLCS_ERROR_STATE_FAIL)
                    {
                        return false;
                    }

                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        //Set keyboard backlight status via KBAG
        private bool SetStatusByKBAG(KBDLIGHT_STATUS status)
        {
            // This follows the same read, check, write order with the KBAG pair of codes, but the
            // result is only whether the set IOCTL call succeeded; the reply in offBuffer is not
            // inspected.
            bool retVal = true;
            try
            {
                uint outBuffer = 0;
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_KEYBOARD_BACKLIGHT_CONTROL))
                    {
                        return false;
                    }
                    KBAGRESULT kbagResult = new KBAGRESULT(outBuffer);
                    // Both flags, which KBAGRESULT takes from the read word, must equal exactly 1.
                    bool bExist = (kbagResult.IsExist == 0x01);
                    bool bSoftwareControlable = (kbagResult.IsSoftwareControllable == 0x01);
                    if (!(bExist && bSoftwareControlable))
                    {
                        return false;
                    }
                    uint offBuffer = 0;
                    KBAS_ARG kbasArg = new KBAS_ARG();
                    // The status number is assigned directly as the requested level, so AUTO is
                    // sent as 3.
                    kbasArg.RequestLevel = (uint)status;
                    retVal = pmdriver.SendIOCTLToPMDriver(kbasArg.Arg, ref offBuffer, CTL_CODE_SET_KEYBOARD_BACKLIGHT_CONTROL);
                    if (!retVal)
                    {
                        return false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        #region keyboard backlight class to JARVIS
        /// <summary>
        /// Hands the request to the LPlatSvc service as the custom control command (int)status +
        /// 147; KBDLIGHT_STAUTS_ON_L2, for example, becomes 149.
        /// </summary>
        private bool SetStatusByLPlatSvc(KBDLIGHT_STATUS status)
        {
            bool retVal = true;

            try
            {
                using (ServiceController blightServiceController = new ServiceController("LPlatSvc"))
                {
                    // If the service exists but is not running, nothing is sent and true is still
                    // returned; if it is not installed, reading Status throws and the catch
                    // returns false.
                    if ((blightServiceController != null) &&
                         (blightServiceController.Status == ServiceControllerStatus.Running))
                        blightServiceController.ExecuteCommand((int)status + 147);

                }
            }
            catch
            {
                retVal = false;
            }
            return retVal;
        }
        #endregion

        #endregion

        #region 

        //Get keyboard backlight status via MLCG
        private bool GetStatusByMLCG(out KBDLIGHT_STATUS status)
        {
            // Level 1 returns at once, while levels 0, 2 and 3 set status and fall through to
            // return true. Any other value of the 4-bit field (4 to 15) leaves status OFF and
            // still returns true.
            bool retVal = true;
            status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;
            try
            {
                uint outBuffer = 0;
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL))
                    {
                        return false;
                    }
                    MLCGRESULT mlcgResult = new MLCGRESULT(outBuffer);
                    bool bPhysicalPresence = ((mlcgResult.PhysicalPresence & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    bool bCurrentEnableState = ((mlcgResult.CurrentEnableState & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    // A failed presence or enable check returns false, so GetStatus moves on to
                    // KBAG.
                    if (!(bPhysicalPresence && bCurrentEnableState))
                    {
                        return false;
                    }

                    if (mlcgResult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_OFF)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;
                    }
                    if (mlcgResult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_1)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_ON_L1;
                        return true;
                    }

                    if (mlcgResult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_2)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_ON_L2;
                    }
                    if (mlcgResult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_AUTO)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STATUS_AUTO;
                    }

                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        //Get keyboard backlight status via KBAG
        private bool GetStatusByKBAG(out KBDLIGHT_STATUS status)
        {
            // Unlike the MLCG reader, retVal starts false here, so only levels 0, 1 and 2 return
            // true and a level of 3 or more gives false, letting GetStatus fall through to
            // LPlatSvc. This path never reports KBDLIGHT_STATUS_AUTO.
            bool retVal = false;
            status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;
            uint outBuffer = 0;
            try
            {
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_KEYBOARD_BACKLIGHT_CONTROL))
                    {
                        return false;
                    }
                    KBAGRESULT kbgaresult = new KBAGRESULT(outBuffer);
                    bool bExist = (kbgaresult.IsExist == 0x01);
                    bool bSoftwareControlable = (kbgaresult.IsSoftwareControllable == 0x01);
                    if (!(bExist && bSoftwareControlable))
                    {
                        //this keyboard has no capability
                        return false;
                    }
                    if (kbgaresult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_OFF)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;
                        return true;
                    }
                    if (kbgaresult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_1)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_ON_L1;
                        return true;
                    }
                    if (kbgaresult.CurrentBacklightLevel == (uint)MLCG_LEVEL.MLCG_LEVEL_2)
                    {
                        status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_ON_L2;
                        return true;
                    }

                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        #region Get keyboard backlight status via LPlatSvc service
        /// <summary>
        /// Reads the current backlight status from the LPlatSvc parameters in the registry
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool GetStatusByLPlatSvc(out KBDLIGHT_STATUS status)
        {
            // Returns true both when the value is read and when the key is absent, leaving status
            // OFF in the second case; only an exception, such as an unreadable key or a value that
            // cannot be converted, gives false.
            bool retVal = true;
            status = KBDLIGHT_STATUS.KBDLIGHT_STAUTS_OFF;
            try
            {
                using (RegistryKey lplatKey = Registry.LocalMachine.OpenSubKey(REG_LPLATSVC_ROOT))
                {

                    if (lplatKey != null)
                    {
                        UInt32 readOut = Convert.ToUInt32(lplatKey.GetValue(REG_CURRENT_STATUS));

                        // The number is cast without a range check, so a stored 5 yields a
                        // KBDLIGHT_STATUS value that is not one of its members.
                        status = (KBDLIGHT_STATUS)readOut;
                    }
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }
        #endregion


        //get level by MLCG
        private bool GetLevelByMLCG(out KBDLIGHT_LEVEL level)
        {
            // Returns true after any successful read; "no backlight" is reported through level,
            // not through the bool.
            bool retVal = true;
            level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
            try
            {
                uint outBuffer = 0;
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL))
                    {
                        return false;
                    }
                    MLCGRESULT mlcgResult = new MLCGRESULT(outBuffer);
                    uint uiInterfaceGeneration = mlcgResult.InterfaceGeneration;
                    uint uiInterfaceVersion = 0;
                    uint outBuffer2 = 0;
                    // Only generation 1 gets the second query, and if that query fails
                    // uiInterfaceVersion stays 0, so a two-level keyboard is reported as plain L2.
                    // The query runs before the presence check, so it is sent even when its answer
                    // goes unused.
                    if ((MLCG_INTERFACE)uiInterfaceGeneration == MLCG_INTERFACE.MLCG_EXTENDED) // query interface version
                    {
                        outBuffer2 = 0;
                        if (pmdriver.SendIOCTLToPMDriver(ARG_CONTROL_GET_INTERFACE_VERSION, ref outBuffer2, CTL_CODE_GET_MULTIPLE_LIGHT_CONTROL))
                        {
                            uiInterfaceVersion = outBuffer2;
                        }
                    }

                    bool bPhysicalPresence = ((mlcgResult.PhysicalPresence & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    bool bCurrentEnableState = ((mlcgResult.CurrentEnableState & MLCG_BACKLIGHT) == MLCG_BACKLIGHT);
                    if (!(bPhysicalPresence && bCurrentEnableState))
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
                        return true;
                    }
                    // Maximum level 1 maps to L1. Level 2 maps to L2_REDWHITE when the version
                    // word is exactly MLCG_RED_WHITE, and to L2 otherwise. Level 3 maps to L2, and
                    // 0 or 4 to 15 map to KBDLIGHT_NO_CAPABILITY, all returning true.
                    if (mlcgResult.MaxBacklightLevel == 0x01)
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L1;
                        return true;
                    }
                    if (mlcgResult.MaxBacklightLevel == 0x02)
                    {
                        if (uiInterfaceVersion == (uint)MLCG_INTERFACE_VERSION.MLCG_RED_WHITE)
                        {
                            level = KBDLIGHT_LEVEL.KBDLIFHT_MAX_LEVEL_IS_L2_REDWHITE;
                        }
                        else
                        {
                            level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L2;
                        }

                        return true;
                    }
                    if (mlcgResult.MaxBacklightLevel == 0x03)
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L2;
                    }
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        //get level by KBAG
        private bool GetLevelByKBAG(out KBDLIGHT_LEVEL level)
        {
            // Only a failed IOCTL or an exception returns false. Missing flags, or a maximum other
            // than 1 or 2, return true with KBDLIGHT_NO_CAPABILITY, which GetLevel still treats as
            // a reason to try the next source.
            bool retVal = true;
            level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
            try
            {
                level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
                uint outBuffer = 0;
                PMDASL.PMDriver pmdriver = new PMDASL.PMDriver();
                if (pmdriver != null)
                {
                    if (!pmdriver.SendIOCTLToPMDriver(0, ref outBuffer, CTL_CODE_GET_KEYBOARD_BACKLIGHT_CONTROL))
                    {
                        return false;
                    }
                    KBAGRESULT kbgaresult = new KBAGRESULT(outBuffer);
                    bool bExist = (kbgaresult.IsExist == 0x01);
                    bool bSoftwareControlable = (kbgaresult.IsSoftwareControllable == 0x01);
                    if (!(bExist) || !(bSoftwareControlable))
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
                        return true;
                    }
                    if (kbgaresult.MaximumLevel == 0x01)
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L1;
                        return true;
                    }
                    if (kbgaresult.MaximumLevel == 0x02)
                    {
                        level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L2;
                        return true;
                    }
                    level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
                    return true;

                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Reports L2 only when the capability value has bit 0 set and the attach-status value has
        /// both bit 0 and bit 1 set. For example, attach status 3 gives L2, while 1 or 2 gives
        /// KBDLIGHT_NO_CAPABILITY. Missing values convert to 0 and also give no capability, and
        /// this path never reports L1.
        /// </summary>
        private bool GetLevelByLPlatSvc(out KBDLIGHT_LEVEL level)
        {
            bool retVal = true;
            level = KBDLIGHT_LEVEL.KBDLIGHT_NO_CAPABILITY;
            try
            {

                using (RegistryKey lplatKey = Registry.LocalMachine.OpenSubKey(REG_LPLATSVC_ROOT))
                {
                    // The short-circuit && keeps GetValue from being called on a null key.
                    if ((lplatKey != null) &&
                        ((Convert.ToUInt32(lplatKey.GetValue(REG_KEYBOARD_CONTROL)) &
                          (uint)MLCG_AUTO_BACKLIGHT_CAPABLE) ==
                        (uint)MLCG_AUTO_BACKLIGHT_CAPABLE))
                    {
                        UInt32 optionDeviceAttached = Convert.ToUInt32(lplatKey.GetValue(REG_OPTION_ATTACHED));

                        bool bKeyboardBacklightAttached = ((optionDeviceAttached &
                            (uint)(1 << 0)) == (uint)(1 << 0));

                        bool bActiveCenterAttached = ((optionDeviceAttached &
                            (uint)(1 << 1)) == (uint)(1 << 1));
                        if (bKeyboardBacklightAttached && bActiveCenterAttached)
                        {
                            level = KBDLIGHT_LEVEL.KBDLIGHT_MAX_LEVEL_IS_L2;
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                retVal = false;
            }
            return retVal;
        }

        #endregion
    }
}
