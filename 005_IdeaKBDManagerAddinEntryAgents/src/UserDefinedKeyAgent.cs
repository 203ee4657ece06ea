/*
 * Keeps the per-user registry settings for user-defined keyboard keys and converts them to and
 * from the add-in's request and response payloads. One lazily created instance sets its state in
 * the constructor: InitRegConfig writes the capability flag and reads the support level, and
 * InitCloudSettings reads the default URL. Reads walk the UserDefinedKey subkeys and their
 * LaunchAppFile children, and turn stored binary key sequences into space-separated decimal text.
 * Writes set an Action value plus a Parameter that mirrors the chosen action's own stored value.
 * The NONE action can open a file or app selector, record the chosen file under a new GUID, and
 * store its security data.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Microsoft.Win32;
using IdeaKBDManagerAddin.PayloadTypes.UserDefinedKey;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IdeaKBDManagerAddin.Entry.Utils;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace IdeaKBDManagerAddin.Entry.Agents
{
    /// <summary>
    /// Every registry path is built from NodeUserDefinedKey, so one key type's data lives under
    /// that path plus the key type's subkey name, and its launch files sit one level further down
    /// under LaunchAppFile.
    /// </summary>
    internal class UserDefinedKeyAgent
    {
        /// <summary>
        /// Marked volatile so the double-checked lock in Instance never hands out a reference to an
        /// object whose constructor has not finished.
        /// </summary>
        private static volatile UserDefinedKeyAgent instance = null;
        private static object syncRoot = new object();
        /// <summary>
        /// Support level as text. InitRegConfig sets it, and UpdateUDKFileRegistry parses it as an
        /// integer, so it must stay numeric; "0" means not supported.
        /// </summary>
        private string Support { get; set; } = string.Empty;
        /// <summary>
        /// Read from cloud settings. It stays empty when those settings have no DEFAULT_URL entry
        /// or cannot be parsed.
        /// </summary>
        private string DefaultUrl { get; set; } = string.Empty;
        /// <summary>
        /// Records the outcome of the latest selector run: a new file's display name and ID, only
        /// an existing ID, or all fields empty when the dialog was cancelled.
        /// </summary>
        private SelectFileInfo LaunchFileInfo { get; set; } = new SelectFileInfo();
        private bool IsInitAppSelectorDlg { get; set; } = false;
        /// <summary>
        /// "0" and "1" have two uses: the Type of a FileSetting returned to callers, and the
        /// request code that picks the file dialog or the app selector dialog.
        /// </summary>
        private static string FileTypeValue = "0";
        private static string AppTypeValue = "1";
        private static string LinkFileTypeExt = ".lnk";
        private static string KeyNodeUserDefined = "UserDefinedKey";
        private static string KeySupportCustomize = "SupportCustomizeKeyVer";
        private static string KeyFeatureCapability = "FeatureCapability";
        private static string KeyDefaultUrl = "DEFAULT_URL";
        private static string KeyAction = "Action";
        private static string KeyParameter = "Parameter";
        private static string KeyDisplayName = "DisplayName";
        private static string KeyFullName = "FullName";
        private static string KeyValidationType = "ValidationType";
        private static string KeyFilePath = "FilePath";
        private static string KeyLaunchAppFile = "LaunchAppFile";
        private static string NodeFnAndFunctionRegistry = @"SYSTEM\CurrentControlSet\Services\EvritraFnAndFunctionKeys";
        private static string NodeCapbilityRegistry = @"SYSTEM\CurrentControlSet\Services\EvritraFnAndFunctionKeys\Capbility";
        private static string NodeEvritraSettingsKBDMgr = @"SOFTWARE\Evritra\Evritra Settings KBDMgr";
        private static string NodeUserDefinedKey = NodeEvritraSettingsKBDMgr + @"\" + KeyNodeUserDefined;

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both saw null from each building one.
        /// </summary>
        public static UserDefinedKeyAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new UserDefinedKeyAgent();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Support and the default URL are always filled in, even when no registry data exists. One
        /// SettingItem is added per key-type subkey whose settings can be read; a subkey that fails
        /// to read is skipped. An exception part way through still returns the items gathered so
        /// far.
        /// </summary>
        public UserDefinedKeyResponsePayload GetUserDefinedKeyPayload()
        {
            var udkPayload = new UserDefinedKeyResponsePayload();
            udkPayload.Support = Support;
            // The loop runs once, so DefaultUrls gets exactly one entry, which may be an empty
            // string.
            for (int i = 0; i < 1; i++)
            {
                udkPayload.DefaultUrls.Add(DefaultUrl);
            }

            RegistryKey hklm = null;
            RegistryKey udk = null;
            try
            {
                hklm = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                if (hklm == null)
                    return udkPayload;

                udk = hklm.OpenSubKey(NodeUserDefinedKey);
                if (udk == null)
                {
                    hklm.Close();
                    return udkPayload;
                }

                // Each subkey name is a key type and is returned as the UserDefinedKeyType value,
                // which SetActionAndParameter and SetActionChange later use to find the same
                // subkey.
                String[] udkTypes = udk.GetSubKeyNames();
                foreach (String udkType in udkTypes)
                {
                    SettingItem setting = new SettingItem();

                    SettingPair settingPair = new SettingPair();
                    settingPair.Key = Constants.UserDefinedKeyType;
                    settingPair.Value = udkType;
                    setting.Settings.Add(settingPair);

                    string nodeUdk = NodeUserDefinedKey + @"\" + udkType;

                    // int.MaxValue is the value sent back when the subkey has no Action value.
                    int iActionType = int.MaxValue;
                    string strOpenWeb = string.Empty;
                    string strSequence = string.Empty;
                    string strInputText = string.Empty;
                    if (GeUserDefinedKeySettings(nodeUdk, ref iActionType, ref strOpenWeb, ref strSequence, ref strInputText))
                    {
                        SettingPair settingPairActionType = new SettingPair();
                        settingPairActionType.Key = Constants.UserDefinedKeyActionType;
                        settingPairActionType.Value = iActionType.ToString();
                        setting.Settings.Add(settingPairActionType);

                        SettingPair setting0 = new SettingPair();
                        setting0.Key = UserDefinedKeyActionEnum.OPEN_WEB.ToString();
                        setting0.Value = strOpenWeb;
                        setting.Settings.Add(setting0);

                        // DEFAULT_URL is "1" when the stored URL matches DefaultUrl, ignoring
                        // case. With no stored OPEN_WEB value, strOpenWeb is DefaultUrl itself, so
                        // the flag is "1".
                        SettingPair setting1 = new SettingPair();
                        setting1.Key = KeyDefaultUrl;
                        setting1.Value = "0";
                        if (string.Compare(strOpenWeb, DefaultUrl, true) == 0)
                            setting1.Value = "1";
                        setting.Settings.Add(setting1);

                        SettingPair setting2 = new SettingPair();
                        setting2.Key = UserDefinedKeyActionEnum.SEND_KEY_SEQUENCE.ToString();
                        // Turns the hex text made by GeUserDefinedKeySettings into decimal text.
                        // For example, "41-42" becomes "65 66", which is the format
                        // GetVirtualKeyByteList reads back in.
                        setting2.Value = GetVirtualKeySeqence(strSequence);
                        setting.Settings.Add(setting2);

                        SettingPair setting3 = new SettingPair();
                        setting3.Key = UserDefinedKeyActionEnum.INPUT_TEXT.ToString();
                        setting3.Value = strInputText;
                        setting.Settings.Add(setting3);

                        // The item is added before Files is set, and Files is set on that same
                        // object, so the launch files still reach the payload. Files stays unset
                        // when the key type has no LaunchAppFile subkey.
                        udkPayload.SettingList.Add(setting);

                        List<FileSetting> files = new List<FileSetting>();
                        if (GetLaunchAppFileSettings(udkType, ref files, true))
                        {
                            setting.Files = files;
                        }
                    }
                }
                udk.Close();
                hklm.Close();
            }
            catch (Exception)
            {
                udk?.Close();
                hklm?.Close();
            }
            return udkPayload;
        }

        /// <summary>
        /// Returns true whenever the payload and its list are present, whatever each item's own
        /// result is, because the per-item results are ignored.
        /// </summary>
        public bool SetUserDefinedKeyPayload(UserDefinedKeyRequestPayload payload)
        {
            if (payload == null || payload.SettingList == null)
                return false;

            foreach (SettingItem udk in payload.SettingList)
            {
                SetUserDefinedKey(udk);
            }

            return true;
        }

        /// <summary>
        /// Same contract as SetUserDefinedKeyPayload, but each item only switches the active action
        /// and does not change stored values.
        /// </summary>
        public bool SetUserDefinedKeyActionChangePayload(UserDefinedKeyRequestPayload payload)
        {
            if (payload == null || payload.SettingList == null)
                return false;

            foreach (SettingItem udk in payload.SettingList)
            {
                SetUserDefinedKeyActionChange(udk);
            }

            return true;
        }

        /// <summary>
        /// Deletes the whole UserDefinedKey tree from the current user's settings key.
        /// </summary>
        public void Uninstall()
        {
            DeleteUserDefinedKey();
        }

        /// <summary>
        /// Private so that Instance is the only way to get an object. Both init steps run once, and
        /// neither needs the other's result.
        /// </summary>
        private UserDefinedKeyAgent()
        {
            InitRegConfig();
            InitCloudSettings();
        }

        /// <summary>
        /// Runs the process-wide UI setup once before dialogs are shown.
        /// SetCompatibleTextRenderingDefault throws if any window has already been created, so this
        /// must come first. After a failure the flag stays false, so a later call tries again.
        /// </summary>
        public void InitForAppSelectorDlg()
        {
            try
            {
                if (IsInitAppSelectorDlg)
                    return;

                // Value 2 is the per-monitor DPI awareness level of the Windows API.
                NativeMethods.SetProcessDpiAwareness(2);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                IsInitAppSelectorDlg = true;
            }
            catch (Exception)
            {
                IsInitAppSelectorDlg = false;
            }
        }

        /// <summary>
        /// Returns false when the process cannot be found or killed, because GetProcessById and
        /// Kill throw in those cases and the catch turns that into false.
        /// </summary>
        private bool EndSpecialKeyMonitor(int processId)
        {
            bool ret = false;
            try
            {
                var candidateProcess = System.Diagnostics.Process.GetProcessById(processId);

                if (candidateProcess != null)
                {
                    candidateProcess.Kill();
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Appends one FileSetting per readable subkey of the key type's LaunchAppFile node. The
        /// Key is the subkey name, which is the file ID, and the Value is the display name or, when
        /// displayName is false, the file path. Returns false when that node does not exist.
        /// Returns true even when it has no usable children.
        /// </summary>
        private bool GetLaunchAppFileSettings(string type, ref List<FileSetting> fileSettings, bool displayName = true)
        {
            RegistryKey hklm = null;
            RegistryKey udkKey = null;
            try
            {
                hklm = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                if (hklm == null)
                    return false;

                var nodeUDK = NodeUserDefinedKey + @"\" + type + @"\" + KeyLaunchAppFile;

                udkKey = hklm.OpenSubKey(nodeUDK);
                if (udkKey == null)
                {
                    hklm.Close();
                    return false;
                }

                foreach (String keyName in udkKey.GetSubKeyNames())
                {
                    var nodeUDKFileInfo = nodeUDK + @"\" + keyName;
                    string fileDisplayName = string.Empty;
                    string filePath = string.Empty;
                    string fileType = string.Empty;
                    if (GetRegFileInfo(nodeUDKFileInfo, ref fileDisplayName, ref filePath, ref fileType))
                    {
                        var fileSetting = new FileSetting();
                        fileSetting.Key = keyName;
                        if (displayName)
                            fileSetting.Value = fileDisplayName;
                        else
                            fileSetting.Value = filePath;
                        fileSetting.Type = fileType;
                        fileSettings.Add(fileSetting);
                    }
                }
                udkKey.Close();
                hklm.Close();
                return true;
            }
            catch (Exception)
            {
                udkKey?.Close();
                hklm?.Close();
                return false;
            }
        }

        /// <summary>
        /// Reads DisplayName, FilePath and ValidationType from one launch-file subkey. If
        /// DisplayName or FilePath is absent, calling ToString on the null value throws, and the
        /// catch returns false, so that entry is left out of the list.
        /// </summary>
        private bool GetRegFileInfo(string regPathFileInfo, ref string fileDisplayName, ref string filePath, ref string fileType)
        {
            RegistryKey hklm = null;
            RegistryKey regReaderNode = null;
            try
            {
                hklm = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                if (hklm == null)
                    return false;

                regReaderNode = hklm.OpenSubKey(regPathFileInfo);
                if (regReaderNode == null)
                {
                    hklm.Close();
                    return false;
                }

                var fileTypeTemp = string.Empty;
                var fileTypeValue = string.Empty;

                fileDisplayName = regReaderNode.GetValue(KeyDisplayName).ToString();
                filePath = regReaderNode.GetValue(KeyFilePath).ToString();

                // A missing ValidationType converts to 0. For type 0, a path whose extension is
                // exactly ".lnk" (case-sensitive) is reported as an app ("1") and any other path
                // as a file ("0"). Any non-zero type is reported as an app.
                if (Convert.ToInt32(regReaderNode.GetValue(KeyValidationType)) == 0)
                {
                    fileTypeValue = FileTypeValue;
                    fileTypeTemp = Path.GetExtension(filePath);
                    if (!string.IsNullOrEmpty(fileTypeTemp) && fileTypeTemp.Equals(LinkFileTypeExt))
                        fileTypeValue = AppTypeValue;
                }
                else
                {
                    fileTypeValue = AppTypeValue;
                }

                if (!string.IsNullOrEmpty(fileTypeValue))
                {
                    fileType = fileTypeValue;
                }
                regReaderNode.Close();
                hklm.Close();

                if (string.IsNullOrEmpty(fileDisplayName) && string.IsNullOrEmpty(filePath) && string.IsNullOrEmpty(fileType))
                    return false;

                return true;
            }
            catch (Exception)
            {
                regReaderNode?.Close();
                hklm?.Close();
                return false;
            }
        }

        /// <summary>
        /// Fills the ref outputs from one key-type subkey. A value that is absent leaves its output
        /// unchanged, except the web URL, which falls back to DefaultUrl. A sequence stored as
        /// anything other than a byte array makes the cast throw, so the method returns false and
        /// the caller leaves out that key type.
        /// </summary>
        private bool GeUserDefinedKeySettings(string nodeUdkType, ref int iActionType, ref string strOpenWeb, ref string strSequence, ref string strInputText)
        {
            RegistryKey hklm = null;
            RegistryKey regReaderNode = null;
            try
            {
                hklm = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                if (hklm == null)
                    return false;

                regReaderNode = hklm.OpenSubKey(nodeUdkType);
                if (regReaderNode == null)
                {
                    hklm.Close();
                    return false;
                }

                object value = regReaderNode.GetValue(KeyAction);
                if (value != null)
                    iActionType = Convert.ToInt32(value);

                object value1 = regReaderNode.GetValue(Constants.UDK_OPEN_WEB);
                if (value1 != null)
                    strOpenWeb = Convert.ToString(value1);
                else
                    strOpenWeb = DefaultUrl;

                object value2 = regReaderNode.GetValue(Constants.UDK_SEND_KEY_SEQUENCE);
                if (value2 != null)
                    strSequence = BitConverter.ToString((byte[])value2);

                object value3 = regReaderNode.GetValue(Constants.UDK_INPUT_TEXT);
                if (value3 != null)
                    strInputText = Convert.ToString(value3);

                regReaderNode.Close();
                hklm.Close();

                return true;
            }
            catch (Exception)
            {
                regReaderNode?.Close();
                hklm?.Close();
                return false;
            }
        }

        /// <summary>
        /// Runs on whatever thread SetActionAndParameter chooses and reports back only through the
        /// singleton's LaunchFileInfo. A cancelled dialog, or a request code that is neither "0"
        /// nor "1", clears it. Choosing a path that is already registered stores only the existing
        /// ID. Any other choice is written under a new ID.
        /// </summary>
        private static void InvokeFileOrAppSelectorDialogProc(string requestType, string udkType, string udkActionType)
        {
            DialogInvoker dialog = new DialogInvoker();
            DialogResult dialogResult = DialogResult.None;
            if (requestType == FileTypeValue)
            {
                dialogResult = dialog.InvokeFileOpenDialog();
            }
            else if (requestType == AppTypeValue)
            {
                dialogResult = dialog.InvokeAppSelectorDialog();
            }

            if (dialogResult != DialogResult.OK)
            {
                UserDefinedKeyAgent.Instance.ResetLaunchFileInfo();
                return;
            }

            SelectFileInfo selectFileInfo = dialog.GetSelectedFileInfo();

            string filedId = string.Empty;
            // The match is an exact, case-sensitive comparison of file paths within this one key
            // type, so the same file can be registered under different key types.
            if (UserDefinedKeyAgent.Instance.IsLaunchAppFileExist(udkType, selectFileInfo.FilePath, ref filedId))
            {
                UserDefinedKeyAgent.Instance.ResetLaunchFileInfo(filedId);
                return;
            }

            UserDefinedKeyAgent.Instance.UpdateLaunchAppFileSettings(udkType, selectFileInfo);
        }

        private bool SetUserDefinedKeyActionChange(SettingItem settingItem)
        {
            if (settingItem == null || settingItem.Settings == null || settingItem.Settings.Count == 0)
                return false;

            return SetActionChange(settingItem);
        }

        private bool SetUserDefinedKey(SettingItem settingItem)
        {
            if (settingItem == null || settingItem.Settings == null || settingItem.Settings.Count == 0)
                return false;

            return SetActionAndParameter(settingItem);
        }

        /// <summary>
        /// A null or empty ID is stored as string.Empty, so FileID is never null after a reset.
        /// </summary>
        private void ResetLaunchFileInfo(string fileId = null)
        {
            LaunchFileInfo.DisplayName = string.Empty;
            LaunchFileInfo.FileID = fileId;
            if (string.IsNullOrEmpty(LaunchFileInfo.FileID))
                LaunchFileInfo.FileID = string.Empty;
            LaunchFileInfo.FilePath = string.Empty;
        }

        /// <summary>
        /// Switches the stored Action and copies that action's own saved value into Parameter,
        /// without taking new values from the request. CreateSubKey creates the key type's node if
        /// it is missing. If nothing is saved, Parameter gets a default: DefaultUrl, an empty byte
        /// array, or an empty string. Action is written before Parameter.
        /// </summary>
        private bool SetActionChange(SettingItem settingItem)
        {
            RegistryKey udk = null;
            try
            {
                SettingPair setting0 = settingItem.Settings?.Find(x => x.Key == Constants.UserDefinedKeyType);
                SettingPair setting1 = settingItem.Settings?.Find(x => x.Key == Constants.UserDefinedKeyActionType);
                if (setting0 == null || setting1 == null)
                    return false;

                // A non-numeric action value makes Convert throw, and the catch returns false
                // before any registry write.
                int iActionTypeValue = Convert.ToInt32(setting1.Value);
                UserDefinedKeyActionEnum actionType = (UserDefinedKeyActionEnum)iActionTypeValue;
                LogUtil.Logger.Info("actionType: " + actionType.ToString() + " actionType.value: " + iActionTypeValue.ToString());

                string udkNodePath = NodeUserDefinedKey + @"\" + setting0.Value;
                udk = Registry.CurrentUser.CreateSubKey(udkNodePath);
                if (udk == null)
                    return false;

                udk.SetValue(KeyAction, iActionTypeValue);

                if (actionType == UserDefinedKeyActionEnum.OPEN_WEB)
                {
                    // The string cast throws if OPEN_WEB holds a value of another type, and the
                    // catch then returns false after Action has already been written. The same
                    // applies to INPUT_TEXT below.
                    string strOpenWeb = (string)udk.GetValue(Constants.UDK_OPEN_WEB);
                    if (strOpenWeb != null)
                    {
                        udk.SetValue(KeyParameter, strOpenWeb);
                    }
                    else
                    {
                        udk.SetValue(KeyParameter, DefaultUrl);
                    }
                }
                else if (actionType == UserDefinedKeyActionEnum.SEND_KEY_SEQUENCE)
                {
                    object value = udk.GetValue(Constants.UDK_SEND_KEY_SEQUENCE);
                    if (value != null)
                    {
                        udk.SetValue(KeyParameter, value);
                    }
                    else
                    {
                        List<byte> virtualKeyByteList = new List<byte>();
                        udk.SetValue(KeyParameter, virtualKeyByteList.ToArray());
                    }
                }
                else if (actionType == UserDefinedKeyActionEnum.INPUT_TEXT)
                {
                    string inputText = (string)udk.GetValue(Constants.UDK_INPUT_TEXT);
                    if (inputText != null)
                    {
                        udk.SetValue(KeyParameter, inputText);
                    }
                    else
                    {
                        udk.SetValue(KeyParameter, "");
                    }
                }
                udk.Close();
                return true;
            }
            catch (Exception)
            {
                udk?.Close();
                return false;
            }
        }

        /// <summary>
        /// Applies a request item to one key type. NONE can delete launch files and open a
        /// selector. The other actions store their new value twice, under its own name and as
        /// Parameter, and set Action only when the request carries that value. When it does not,
        /// nothing is written, yet the method still returns true.
        /// </summary>
        private bool SetActionAndParameter(SettingItem settingItem)
        {
            RegistryKey udk = null;
            try
            {
                if (settingItem == null)
                    return false;

                SettingPair setting0 = settingItem.Settings?.Find(x => x.Key == Constants.UserDefinedKeyType);
                SettingPair setting1 = settingItem.Settings?.Find(x => x.Key == Constants.UserDefinedKeyActionType);
                if (setting0 == null || setting1 == null)
                    return false;

                int iActionTypeValue = Convert.ToInt32(setting1.Value);
                UserDefinedKeyActionEnum actionType = (UserDefinedKeyActionEnum)iActionTypeValue;
                LogUtil.Logger.Info("actionType: " + actionType.ToString() + " actionType.value: " + iActionTypeValue.ToString());

                string udkNodePath = NodeUserDefinedKey + @"\" + setting0.Value;
                udk = Registry.CurrentUser.CreateSubKey(udkNodePath);
                if (udk == null)
                    return false;

                if (actionType == UserDefinedKeyActionEnum.NONE)
                {
                    // These properties are only assigned here, in the NONE path.
                    CurrentActionType = setting1.Value;
                    CurrentUDKType = setting0.Value;
                    // Deletion runs before selection, so files in the request's Files list are
                    // removed before a new file can be added in the same call.
                    SettingPair setting3 = settingItem.Settings?.Find(x => x.Key == Constants.UDK_DELETE_APPLICATION_METHOD);
                    if (setting3 != null && settingItem.Files != null)
                    {
                        DeleteLaunchAppFiles(setting0.Value, settingItem.Files);
                    }

                    SettingPair setting2 = settingItem.Settings?.Find(x => x.Key == Constants.UDK_SELECT_APPLICATION_METHOD);
                    if (setting2?.Value == FileTypeValue)
                    {
                        // The file-open dialog runs on a separate thread set to STA, as COM-based
                        // common dialogs need. Join blocks this call until the dialog closes, so
                        // LaunchFileInfo is final when the method returns.
                        Thread t = new Thread(() => InvokeFileOrAppSelectorDialogProc(FileTypeValue, setting0.Value, setting1.Value));
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        t.Join();
                    }
                    else if (setting2?.Value == AppTypeValue)
                    {
                        // The app selector runs on the calling thread and also blocks until the
                        // dialog closes.
                        InvokeFileOrAppSelectorDialogProc(AppTypeValue, setting0.Value, setting1.Value);
                    }
                    udk.SetValue(KeyAction, iActionTypeValue);
                }
                else if (actionType == UserDefinedKeyActionEnum.OPEN_WEB)
                {
                    SettingPair setting2 = settingItem.Settings?.Find(x => x.Key == Constants.UDK_OPEN_WEB);
                    if (setting2 != null)
                    {
                        string strOpenWeb = setting2.Value;
                        // An empty or null URL is replaced by DefaultUrl, which may itself be
                        // empty.
                        if (string.IsNullOrEmpty(strOpenWeb))
                            strOpenWeb = DefaultUrl;
                        udk.SetValue(Constants.UDK_OPEN_WEB, strOpenWeb);
                        udk.SetValue(KeyParameter, strOpenWeb);
                        udk.SetValue(KeyAction, iActionTypeValue);
                    }
                }
                else if (actionType == UserDefinedKeyActionEnum.SEND_KEY_SEQUENCE)
                {
                    SettingPair setting2 = settingItem.Settings?.Find(x => x.Key == Constants.UDK_SEND_KEY_SEQUENCE);
                    if (setting2 != null)
                    {
                        string strSendKeys = setting2.Value;
                        // Space-separated decimal codes become one byte each. For example, "65 66"
                        // is stored as the two bytes 0x41 and 0x42.
                        List<byte> virtualKeyByteList = GetVirtualKeyByteList(strSendKeys);
                        udk.SetValue(Constants.UDK_SEND_KEY_SEQUENCE, virtualKeyByteList.ToArray());
                        udk.SetValue(KeyParameter, virtualKeyByteList.ToArray());
                        udk.SetValue(KeyAction, iActionTypeValue);
                    }
                }
                else if (actionType == UserDefinedKeyActionEnum.INPUT_TEXT)
                {
                    SettingPair setting2 = settingItem.Settings?.Find(x => x.Key == Constants.UDK_INPUT_TEXT);
                    if (setting2 != null)
                    {
                        string strInputText = setting2.Value;
                        udk.SetValue(Constants.UDK_INPUT_TEXT, strInputText);
                        udk.SetValue(KeyParameter, strInputText);
                        udk.SetValue(KeyAction, iActionTypeValue);
                    }
                }
                udk.Close();
                return true;
            }
            catch (Exception)
            {
                udk?.Close();
                return false;
            }
        }

        /// <summary>
        /// Registers a newly chosen file under a fresh GUID written in the "B" format, with braces.
        /// LaunchFileInfo is updated only when the registry write succeeds, so a failed write
        /// leaves the previous reset state.
        /// </summary>
        private bool UpdateLaunchAppFileSettings(string type, SelectFileInfo selectFileInfo)
        {
            try
            {
                string fileID = Guid.NewGuid().ToString("B");
                var filePath = NodeUserDefinedKey + @"\" + type + @"\" + KeyLaunchAppFile + @"\" + fileID;
                if (UpdateUDKFileRegistry(filePath, selectFileInfo))
                {
                    LaunchFileInfo.DisplayName = selectFileInfo.DisplayName;
                    LaunchFileInfo.FileID = fileID;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads with displayName set to false so that each Value holds a path to compare against.
        /// On a match, fileId receives the subkey name of the first one.
        /// </summary>
        private bool IsLaunchAppFileExist(string type, string filePath, ref string fileId)
        {
            bool isFileExist = false;
            try
            {
                List<FileSetting> fileSettings = new List<FileSetting>();
                if (GetLaunchAppFileSettings(type, ref fileSettings, false))
                {
                    FileSetting fileSetting = fileSettings.Where(x => x.Value == filePath).ToList().FirstOrDefault();
                    if (fileSetting != null)
                    {
                        fileId = fileSetting.Key;
                        isFileExist = true;
                    }
                }
            }
            catch (Exception)
            {
                isFileExist = false;
            }
            return isFileExist;
        }

        /// <summary>
        /// Deleting a subkey that is missing is ignored because of the false argument. If the
        /// LaunchAppFile node itself is missing, the loop does nothing and the result stays true. A
        /// null files list throws, and the catch returns false.
        /// </summary>
        private bool DeleteLaunchAppFiles(string type, List<FileSetting> files)
        {
            bool result = true;
            RegistryKey regReaderNode = null;
            try
            {
                regReaderNode = Registry.CurrentUser.OpenSubKey(NodeUserDefinedKey + @"\" + type + @"\" + KeyLaunchAppFile, true);
                foreach (FileSetting file in files)
                {
                    regReaderNode?.DeleteSubKey(file.Key, false);
                }
            }
            catch (System.Exception)
            {
                result = false;
            }
            regReaderNode?.Close();
            
            return result;
        }

        /// <summary>
        /// Any exception is swallowed, so uninstall never fails here. The settings node is closed
        /// after the try whether or not deletion worked.
        /// </summary>
        private void DeleteUserDefinedKey()
        {
            RegistryKey evritraSettingsNode = null;
            try
            {
                evritraSettingsNode = Registry.CurrentUser.OpenSubKey(NodeEvritraSettingsKBDMgr, true);
                evritraSettingsNode?.DeleteSubKeyTree(KeyNodeUserDefined, false);
            }
            catch (Exception)
            {
            }
            evritraSettingsNode?.Close();
        }

        /// <summary>
        /// Writes DisplayName and FilePath first, then the security data. An exception after those
        /// writes returns false but leaves the two values in place.
        /// </summary>
        private bool UpdateUDKFileRegistry(string registryNode, SelectFileInfo selectFileInfo)
        {
            RegistryKey regWriterNode = null;
            try
            {
                regWriterNode = Registry.CurrentUser.CreateSubKey(registryNode);
                if (regWriterNode == null)
                    return false;

                regWriterNode.SetValue(KeyDisplayName, selectFileInfo.DisplayName);
                regWriterNode.SetValue(KeyFilePath, selectFileInfo.FilePath);
                var securityInfo = new SecurityInfo();
                var fileSecurityAgent = new FileSecurityAgent();
                // A non-numeric Support value makes Convert throw, so the method returns false
                // after the name and path are already written.
                bool isSupported = Convert.ToInt32(Support) > 0;
                LogUtil.Logger.Info("IsApplication : " + selectFileInfo.IsApplication + ", Type:" + selectFileInfo.Type + ", VerificationType:" + selectFileInfo.VerificationType + ", FilePath:" + selectFileInfo.FilePath);

                // Security data is collected only for applications, user-consent selections, or
                // selection method 0. Every other case reaches WriteSecurityInfoToRegistry with a
                // default SecurityInfo, apart from the method field.
                if (selectFileInfo.IsApplication || selectFileInfo.VerificationType == SecurtityType.UserConsent.ToString() || (int)selectFileInfo.SelectApplicationMethod == 0)
                {
                    // User consent with support enabled stores a machine-scoped DPAPI encryption
                    // of the whole-second UTC Unix timestamp followed directly by the file path.
                    // The "F0" format rounds the seconds to a whole number, with no decimal point.
                    if (selectFileInfo.VerificationType == SecurtityType.UserConsent.ToString() && isSupported)
                    {
                        string timestamp;
                        DateTime currentTime = DateTime.Now;
                        currentTime = currentTime.ToUniversalTime();
                        timestamp = currentTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds.ToString("F0");
                        var keyValue = DPAPIHelper.Encrypt(DPAPIHelper.KeyType.MachineKey, timestamp + selectFileInfo.FilePath);
                        securityInfo.DpApiValue = keyValue;
                        securityInfo.Type = SecurtityType.UserConsent;
                    }
                    else if (selectFileInfo.VerificationType == SecurtityType.UserConsent.ToString() && selectFileInfo.SelectApplicationMethod == SelectApplicationMethod.Files)
                    {
                        securityInfo.Type = SecurtityType.Others;
                        securityInfo.SHA256HashValue = fileSecurityAgent.GetSHA256Hash(selectFileInfo.FilePath);
                    }
                    else
                    {
                        fileSecurityAgent.GetSecurityInfoFromFile(selectFileInfo.FilePath, ref securityInfo);
                    }
                }

                // For UAP apps the Type set in the branch above is replaced by UAP, and the
                // package full name is stored as well.
                if (selectFileInfo.Type == AppType.UAP)
                {
                    regWriterNode.SetValue(KeyFullName, selectFileInfo.FullName);
                    securityInfo.Type = SecurtityType.UAP;
                }
                LogUtil.Logger.Info("launchAppInfo.SelectApplicationMethod : " + selectFileInfo.SelectApplicationMethod);
                securityInfo.SelectApplicationMethod = selectFileInfo.SelectApplicationMethod;
                fileSecurityAgent.WriteSecurityInfoToRegistry(ref regWriterNode, securityInfo);
                regWriterNode.Close();
                return true;
            }
            catch (Exception)
            {
                regWriterNode?.Close();
                return false;
            }
        }

        /// <summary>
        /// Reads from the 64-bit HKLM view. It returns true even when the key or value is missing,
        /// with regValue left empty, and returns false only when an exception occurs.
        /// </summary>
        private bool ReadRegistryValue(string registryNode, string registryKey, out string regValue)
        {
            bool result = true;
            RegistryKey baseKey = null;
            RegistryKey regReaderNode = null;
            regValue = string.Empty;
            try
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                if (baseKey != null)
                {
                    regReaderNode = baseKey.OpenSubKey(registryNode);
                    if (regReaderNode != null)
                    {
                        object value = regReaderNode.GetValue(registryKey);
                        if (value != null)
                        {
                            regValue = value.ToString();
                        }
                    }
                }
                regReaderNode?.Close();
            }
            catch (Exception)
            {
                regReaderNode?.Close();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Turns the assembly's CodeBase URI into a local directory path. Unescaping restores
        /// characters such as spaces that appear encoded as %20 in the URI.
        /// </summary>
        private string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        private string CurrentUDKType { get; set; }
        private string CurrentActionType { get; set; }

        /// <summary>
        /// Each space-separated decimal token keeps only bytes[0], which is the low-order byte on a
        /// little-endian machine, so 321 gives 0x41. The first bad token, for example an empty one
        /// from a double space, ends parsing, and the bytes gathered so far are returned. An empty
        /// or null input gives an empty list.
        /// </summary>
        private List<byte> GetVirtualKeyByteList(string keySequence)
        {
            List<byte> virtualKeyByteList = new List<byte>();
            try
            {
                string[] virtualKeyStringArray = keySequence.Split(' ');

                foreach (string virtualKeyString in virtualKeyStringArray)
                {
                    byte[] bytes = BitConverter.GetBytes(Convert.ToInt32(virtualKeyString));
                    if (bytes.Count() > 0)
                    {
                        virtualKeyByteList.Add(bytes[0]);
                    }
                }
            }
            catch (Exception)
            {
            }

            return virtualKeyByteList;
        }

        /// <summary>
        /// The reverse of BitConverter.ToString: each dash-separated hex pair becomes a decimal
        /// number, and the numbers are joined with spaces. An empty input fails to parse on its
        /// single empty token and returns "". A later bad token also returns "", because the
        /// partial string is discarded.
        /// </summary>
        private string GetVirtualKeySeqence(string parameter)
        {
            string keySequence = string.Empty;
            try
            {
                string[] virtualKeyStringArray = parameter.Split('-');
                foreach (string virtualKeyString in virtualKeyStringArray)
                {
                    int number = int.Parse(virtualKeyString, System.Globalization.NumberStyles.HexNumber);
                    keySequence += Convert.ToInt32(number).ToString() + " ";
                }
                keySequence = keySequence.Trim();
            }
            catch (Exception)
            {
            }

            return keySequence;
        }

        private bool VersionGreaterThan(string utilityVer, string baseyVer)
        {
            var util_vers = utilityVer.Split('.');
            var base_vers = baseyVer.Split('.');
            if (util_vers.Length != 4 || base_vers.Length != 4)
                return false;

            ulong utilVer = (Convert.ToUInt64(util_vers[0]) << 48) + (Convert.ToUInt64(util_vers[1]) << 32) + (Convert.ToUInt64(util_vers[2]) << 16) + Convert.ToUInt64(util_vers[3]);
            ulong baseVer = (Convert.ToUInt64(base_vers[0]) << 48) + (Convert.ToUInt64(base_vers[1]) << 32) + (Convert.ToUInt64(base_vers[2]) << 16) + Convert.ToUInt64(base_vers[3]);
            if (utilVer < baseVer)
                return false;

            return true;
        }
        private void InitRegConfig()
        {
            Support = "0";

            if (DeviceInformation.Device.Processor.ProcessorType.StartsWith("ARM", true, null))
            {
                LogUtil.Logger.Info("ARM platform, not support now!.");
                return;
            }

            // The three keys are opened before the try block and closed after it, so they are
            // released even when a read inside the try throws.
            RegistryKey udk = Registry.CurrentUser.CreateSubKey(NodeUserDefinedKey);
            RegistryKey fnAndFunctionNode = Registry.LocalMachine.OpenSubKey(NodeFnAndFunctionRegistry);
            RegistryKey capbilityNode = Registry.LocalMachine.OpenSubKey(NodeCapbilityRegistry);
            try
            {
                udk?.SetValue(KeyFeatureCapability, 1);

                if (fnAndFunctionNode != null)
                {
                    string ver = fnAndFunctionNode.GetValue("UtilityVersion", "").ToString();
                    if (VersionGreaterThan(ver, "2.0.11.0"))
                    {
                        if (capbilityNode != null)
                        {
                            // A missing value yields the default 0, which becomes "0".
                            Support = capbilityNode.GetValue(KeySupportCustomize, 0).ToString();
                        }
                    }
                }
            }
            catch
            {
            }

            udk?.Close();
            fnAndFunctionNode?.Close();
            capbilityNode?.Close();
        }

        /// <summary>
        /// Takes DefaultUrl from the OPEN_WEB cloud setting, which is JSON text holding a
        /// DEFAULT_URL string. A missing key leaves DefaultUrl empty. A parse or lookup failure is
        /// logged and also leaves it empty.
        /// </summary>
        private void InitCloudSettings()
        {
            try
            {
                var openWeb = Windows.Data.Json.JsonObject.Parse(AddinEnvironment.CloudSettings["OPEN_WEB"]);

                if (openWeb == null || !openWeb.ContainsKey(KeyDefaultUrl))
                {
                    LogUtil.Logger.Info("Not DEFAULT URL.");
                    return;
                }
                DefaultUrl = openWeb[KeyDefaultUrl].GetString();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CloudSettings Exception: " + ex.Message);
            }
        }
    }
}
