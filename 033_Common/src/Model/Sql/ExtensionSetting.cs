using Evritra.VantageService.Utilities.SerializeUtil;

namespace Common.Model.Sql
{
    /// <summary>
    /// What a stored event carries besides its data: its log tag and whether personal data is trimmed on upload.
    /// </summary>
    public class ExtensionSetting : Serialization<ExtensionSetting>
    {
        public string Tag { get; set; }

        public bool AutoTrimPii { get; set; }
    }
}
