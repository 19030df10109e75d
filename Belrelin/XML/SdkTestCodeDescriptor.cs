/*
 * A test code descriptor that stores only a key into the shared SdkValues test code map and looks
 * up type, path and program address from that map on every read. Each getter falls back to
 * InvalidCodeType, an empty path or 0 when SdkValues.Inst is null or the key is absent, so a
 * missing entry does not throw. Nothing is cached, so results follow whatever SdkValues.Inst holds
 * at the time of each call.
 */
using System;
using System.Xml.Serialization;

namespace Belrelin.XML
{
    public class SdkTestCodeDescriptor : TestCodeDescriptor
    {
        /// <summary>
        /// Serialized as name_in_sdk_values. It must match a key of test_code_map for the getters
        /// below to return real values.
        /// </summary>
        [XmlAttribute("name_in_sdk_values")]
        public virtual String sdk_name { set; get; } = "";

        [XmlIgnore]
        public override TestCodeType type
        {
            get
            {
                if (SdkValues.Inst == null)
                {
                    return TestCodeType.InvalidCodeType;
                }
                else
                {
                    if (!SdkValues.Inst.test_code_map.ContainsKey(sdk_name))
                    {
                        return TestCodeType.InvalidCodeType;
                    }
                    else
                    {
                        return SdkValues.Inst.test_code_map[sdk_name].type;
                    }
                }
            }
        }
        [XmlIgnore]
        public override String filepath
        {
            // Gives "" when the SDK entry can't be found. A relative path is taken from the
            // folder of SdkValues.xml.
            get
            {
                if (SdkValues.Inst == null)
                {
                    return "";
                }
                else
                {
                    if (!SdkValues.Inst.test_code_map.ContainsKey(sdk_name))
                    {
                        return "";
                    }
                    else
                    {
                        return Belrelin.Common.PathLib.get_absolute_path(SdkValues.Inst.test_code_map[sdk_name].filepath, SdkValues.folder);
                    }
                }
            }
        }
        [XmlIgnore]
        public override UInt32 program_address
        {
            get
            {
                if (SdkValues.Inst == null)
                {
                    return 0;
                }
                else
                {
                    if (!SdkValues.Inst.test_code_map.ContainsKey(sdk_name))
                    {
                        return 0;
                    }
                    else
                    {
                        // The address is taken from the entry unchanged, unlike filepath, which is
                        // resolved against SdkValues.folder.
                        return SdkValues.Inst.test_code_map[sdk_name].program_address;
                    }
                }
            }
        }
    }
}
