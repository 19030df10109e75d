using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Belrelin.Lib
{
    /// <summary>
    /// Represents the data structure for a set of NVS tags
    /// </summary>
    public class NvsYaml
    {
        /// <summary>
        /// This is null unless it is assigned or filled by deserialization. Each entry maps a key
        /// to one tag.
        /// </summary>
        public Dictionary<string, TagData> data { get; set; }
    }

    public class TagData
    {
        public string tag_name { get; set; }
        public string tag_value { get; set; }
    }
}
