/*
 * Data model for a file entry, mapped to JSON with explicit property names; the size is held as a
 * string, not a number.
 */
using Newtonsoft.Json;

namespace GarneVel.Views.DataModel
{
    [JsonObject]
    public class FileModels
    {
        [JsonProperty("FilePath")]
        public string FilePath { get; set; }
        [JsonProperty("FileSize")]
        public string FileSize { get; set; }
        [JsonProperty("FileType")]
        public string FileType { get; set; }
    }
}
