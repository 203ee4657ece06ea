using System.Collections.Generic;

namespace IdeaKBDManagerAddin.PayloadTypes.UserDefinedKey
{
    /// <summary>
    /// Setting keys of a user-defined key; the action ones are also the registry value names of the action's data.
    /// </summary>
    public static class Constants
    {
        public const string UserDefinedKeyType = "UserDefinedKeyType";
        public const string UserDefinedKeyActionType = "UserDefinedKeyActionType";
        public const string UDK_OPEN_WEB = "OPEN_WEB";
        public const string UDK_SEND_KEY_SEQUENCE = "SEND_KEY_SEQUENCE";
        public const string UDK_INPUT_TEXT = "INPUT_TEXT";
        public const string UDK_SELECT_APPLICATION_METHOD = "SELECT_APPLICATION_METHOD";
        public const string UDK_DELETE_APPLICATION_METHOD = "DELETE_APPLICATION_METHOD";
    }

    /// <summary>
    /// NONE launches the key's application files.
    /// </summary>
    public enum UserDefinedKeyActionEnum
    {
        NONE = 0,
        OPEN_WEB = 1,
        SEND_KEY_SEQUENCE = 2,
        INPUT_TEXT = 3,
    }

    public class SettingPair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class FileSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }

    public class SettingItem
    {
        public List<SettingPair> Settings { get; set; } = new List<SettingPair>();
        public List<FileSetting> Files { get; set; } = new List<FileSetting>();
    }

    public class UserDefinedKeyRequestPayload
    {
        public List<SettingItem> SettingList { get; set; } = new List<SettingItem>();
    }

    public class UserDefinedKeyResponsePayload
    {
        public string Support { get; set; }
        public List<string> DefaultUrls { get; set; } = new List<string>();
        public List<SettingItem> SettingList { get; set; } = new List<SettingItem>();
    }

    /// <summary>
    /// The file or application picked in a dialog.
    /// </summary>
    public class SelectFileInfo
    {
        public string DisplayName { get; set; } = string.Empty;
        public string FileID { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public bool IsApplication { get; set; }
        public AppType Type { get; set; } = AppType.Desktop;
        public string VerificationType { get; set; } = string.Empty;
        public SelectApplicationMethod SelectApplicationMethod { get; set; }
    }
}
