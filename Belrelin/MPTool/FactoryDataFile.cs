/*
 * Keeps factory data as a map from tag name to raw bytes and converts it to and from NVS image
 * files by running the external zsg.exe. append_by_nvs_file runs zsg "read" into a temporary YAML
 * file, parses it into NvsYaml, and merges each tag into data. to_nvs_file writes data out as YAML
 * to a temporary file and runs zsg "write" to build the image. Both return false when the tool is
 * missing or the file name contains a double quote.
 */
using Belrelin.Common;
using Belrelin.DI;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using YamlDotNet.Serialization;

namespace Belrelin.MPTool
{
    /// tag file for OTP and NVDS
    public class FactoryDataFile
    {
        /// <summary>
        /// The constructor overwrites this default, because the constructor is the only way to
        /// build the object.
        /// </summary>
        private Logger logger = MPLoggerService.Main;

        // key: tag name
        // value:  tag value
        public Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
        public FactoryDataFile(Logger logger)
        {
            this.logger = logger;
        }

        private const string ZSG_PATH = "C:\\BelrelinMP\\zsg\\zsg.exe";

        public bool append_by_nvs_file(string filename, uint size, uint erase_block_size)
        {
            if (!System.IO.File.Exists(ZSG_PATH))
            {
                MessageBox.Show(@"No " + ZSG_PATH);
                return false;
            }
            // The file name is placed inside double quotes on the command line, so a name that
            // contains a quote is refused. A null name passes this check.
            if (filename != null && filename.IndexOf('"') != -1)
            {
                return false;
            }
            var temp_file_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");

            // This builds: read "<filename>" FACTORY <erase_block_size> 0 <size> "<temp file>".
            string cmd_body = string.Format("read \"{0}\" " + "FACTORY" + " {1} 0 {2} \"{3}\"" , filename, erase_block_size, size, temp_file_path.Path);

            var _cmd = new WinCommandRunner()
            {
                logger = MPLoggerService.Main,
            };
            // Any result from run other than 0 counts as a failure.
            if (_cmd.run("\"" + ZSG_PATH + "\" " + cmd_body, timeout_ms: 5000) != 0)
            {
                return false;
            }
            if (!StaticFuncMgr.get<Belrelin.DI.SysFunc.File__Exists>().Invoke(temp_file_path.Path))
            {
                logger.Error("Can't find parsed data " + temp_file_path.Path);
                return false;
            }
            IDeserializer deserializer = new DeserializerBuilder().Build();
            string plain_data = StaticFuncMgr.get<Belrelin.DI.SysFunc.File__ReadAllText>().Invoke(temp_file_path.Path);
            NvsYaml root = deserializer.Deserialize<NvsYaml>(plain_data);

            foreach (var item in root.data)
            {
                // Only the text after the first '/' is kept, so "FACTORY/mac" becomes "mac" and
                // "a/b/c" becomes "b"; names without a slash are kept whole.
                string tag = item.Value.tag_name.IndexOf('/') != -1?item.Value.tag_name.Split('/')[1]: item.Value.tag_name;
                // The first two characters (the "0x" prefix) are dropped before hex decoding, so
                // "0x0A1B" becomes bytes {0x0A, 0x1B}.
                data[tag] = DataConverter.HexStringToByteArray(item.Value.tag_value.Substring(2));
            }
            return true;
        }

        public void add_data(string tag, byte[] value) { 
            data[tag] = value;
        }

        public bool to_nvs_file(string filename, uint size, uint erase_block_size)
        {
            if (!System.IO.File.Exists(ZSG_PATH))
            {
                MessageBox.Show(@"No " + ZSG_PATH);
                return false;
            }
            if (filename != null && filename.IndexOf('"') != -1)
            {
                return false;
            }
            var serializer = new SerializerBuilder().Build();

            var dic = new Dictionary<string, object>();
            // Entries are numbered data_1, data_2, and so on, in the dictionary's enumeration
            // order.
            int index = 1;
            foreach (var item in data)
            {
                var _key = "FACTORY" +  "/" + item.Key;
                // BitConverter gives "0A-1B"; removing the dashes gives "0A1B", which is written
                // as "0x0A1B".
                var _value = BitConverter.ToString(item.Value).Replace("-", "");
                dic[string.Format("data_{0}", index)] = new {
                    FACTORY = _key,
                    value = "0x" + _value,
                };
                index += 1;
            }
            var top_dict = new{
                data = dic,
            };
            var yaml = serializer.Serialize(top_dict);
            var temp_file_path = EnhanceFile.GetAutoDeleteTempFileName(".tmp");

            System.IO.File.WriteAllText(temp_file_path.Path, yaml);

            // This builds: write "<temp YAML>" <erase_block_size> 0 <size> "<filename>".
            string cmd_body = string.Format("write \"{0}\" " + "{1} 0 {2} \"{3}\"",
                temp_file_path.Path,
                erase_block_size,
                size,
                filename
                );

            var _cmd = new WinCommandRunner()
            {
                logger = logger,
            };
            // Returns true only when zsg returns 0.
            return _cmd.run("\"" + ZSG_PATH + "\" " + cmd_body, timeout_ms: 5000) == 0;
        }

        public int count_of_prepare_program_data()
        {
            return data.Count;
        }
    }
    /// Document for pass YAML of .net reflection
    public class NvsYaml
    {
        /// <summary>
        /// With the default DeserializerBuilder settings, YAML keys must match these property names
        /// exactly as written.
        /// </summary>
        public Dictionary<string, TagData> data { get; set; }
    }

    public class TagData
    {
        public string tag_name { get; set; }
        public string tag_value { get; set; }
    }
}
