using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public class TagInformation
    {
        /// <summary>
        /// Where the machine's applicability tags are kept (for example System.Profile.CTA or InstalledAddin_&lt;Name&gt;).
        /// </summary>
        public const string TagLocation = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// The tags and their values; empty when the machine has none.
        /// </summary>
        public Dictionary<string, string> DeviceTags => Device.Registry.QueryAll(TagLocation) ?? new Dictionary<string, string>();
    }
}
