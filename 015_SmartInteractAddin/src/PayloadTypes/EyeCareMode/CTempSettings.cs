/*
 * Describes the eye-care settings payload. CTempSettings wraps a SettingList under
 * "ctempSettings", which holds a "settings" array of key, preview and value entries, and it adds
 * the shared Serialization helpers.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
	[ExcludeFromCodeCoverage]
	public class CTempSettings : Serialization<CTempSettings>
	{
		/// <summary>
		/// Gets or sets a List of contract vision protection setting.
		/// </summary>
		/// <value>
		/// The private settings list.
		/// </value>
		[JsonProperty("ctempSettings")]
		public SettingList List { get; set; }
	}

    [ExcludeFromCodeCoverage]
    public sealed class SettingList
    {
        public SettingList()
        {
            // Starts as an empty list, so callers can add entries without a null check.
            this.Items = new List<Setting>();
        }

        [JsonProperty("settings")]
        public List<Setting> Items { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public sealed class Setting
    {
        public Setting()
        {
            // Empty-string defaults mean a partly filled Setting still serializes all three
            // fields.
            this.Key = string.Empty;
            this.Preview = string.Empty;
            this.Value = string.Empty;
        }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("preview")]
        public string Preview { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
