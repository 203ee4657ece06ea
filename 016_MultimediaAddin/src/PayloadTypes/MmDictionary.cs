using System.Collections.Generic;

namespace MultimediaAddin.PayloadTypes
{
    /// <summary>
    /// Key/value payload of the camera contract: {"keyValueList":[{"item":[{"key":..,"value":..}]}]}.
    /// </summary>
    public class MmDictionary
    {
        public List<MmDictionaryKeyValueList> keyValueList { get; set; } = new List<MmDictionaryKeyValueList>();
    }

    public class MmDictionaryKeyValueList
    {
        public List<MmDictionaryKeyValueListItem> item { get; set; } = new List<MmDictionaryKeyValueListItem>();
    }

    public class MmDictionaryKeyValueListItem
    {
        public string key { get; set; }

        public string value { get; set; }
    }
}
