/*
 * Keeps a map from tag name to byte value and moves it between memory and an NVS image by running
 * an external tool. append_by_nvs_file has the tool read the image's FACTORY entries into a
 * temporary YAML file, then parses that file and merges each entry into the map. to_nvs_file goes
 * the other way: it writes the map as YAML to a temporary file and has the tool build the image
 * from it. Both calls need the tool at its fixed path and a file name without double quotes.
 */
using Belrelin.Common;
using Belrelin.DI;
using static Belrelin.DI.SysFunc;
using NLog;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System;
using YamlDotNet.Serialization;

namespace Belrelin.Lib
{
    public class VolatileDeviceDataHelper
    {
        /// <summary>
        /// Keys carry no namespace prefix; a repeated key replaces the earlier value.
        /// </summary>
        public Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();

        private ILogger logger;

        private const string ZSG_PATH = @"C:\BelrelinMP\zsg\zsg.exe";

        public VolatileDeviceDataHelper(ILogger logger)
        {
            this.logger = logger;
        }
        public virtual bool append_by_nvs_file(string filename, uint size, uint erase_block_size)
        {
            var zsg_path = ZSG_PATH; ;
            // When the tool is missing, a message box is shown and the call fails before anything
            // runs.
            if (!File.Exists(zsg_path))
            {
                MessageBox.Show("No " + zsg_path);
                return false;
            }
            // A double quote would end the quoted argument early on the command line, so such
            // names are refused; a null name passes this check.
            if (filename != null && filename.IndexOf('"') >= 0)
            {
                logger.Error("Invalid file name " + filename);
                return false;
            }
            var tmp_file = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            // The tool reads the image's FACTORY entries using the given erase block size and
            // size, and writes YAML to the temporary path.
            var args = "read \"" + filename + "\" FACTORY " + $"{erase_block_size} 0 {size} \"{tmp_file.Path}\"";
            WinCommandRunner runner = new WinCommandRunner(logger);
            // Any nonzero return from the runner fails the call, and the map is left unchanged.
            var ret = runner.run("\"" + zsg_path + "\" " + args, 5000);
            if (ret != 0)
            {
                return false;
            }
            // The existence check and the read go through functions fetched from DIMgr instead of
            // File directly.
            if (!DIMgr.get<File__Exists>()(tmp_file.Path))
            {
                logger.Error("Can't find parsed data " + tmp_file.Path);
                return false;
            }

            var deserializer = new DeserializerBuilder()
                .Build();
            var content = DIMgr.get<File__ReadAllText>()(tmp_file.Path);


            var nvs = deserializer.Deserialize<NvsYaml>(content);
            foreach (var item in nvs.data)
            {
                // Only the text after the first slash is kept when one is present:
                // "FACTORY/serial" gives "serial", "a/b/c" gives "b", and a name with no slash is
                // kept whole.
                var item_key = item.Value.tag_name.IndexOf('/') != -1 ? item.Value.tag_name.Split('/')[1] : item.Value.tag_name;
                // Substring(2) drops the two-character "0x" prefix that to_nvs_file writes, so
                // "0x0A1B" becomes {0x0A, 0x1B}.
                this.data[item_key] = DataConverter.HexStringToByteArray(item.Value.tag_value.Substring(2));
            }

            return true;
        }

        public void add_data(string tag, byte[] value)
        {
            data[tag] = value;
        }

        public virtual bool to_nvs_file(string filename, uint size, uint erase_block_size)
        {
            var zsg_path = ZSG_PATH; ;
            if (!File.Exists(zsg_path))
            {
                MessageBox.Show("No " + zsg_path);
                return false;
            }
            if (filename != null && filename.IndexOf('"') >= 0)
            {
                logger.Error("Invalid file name " + filename);
                return false;
            }
            var data_map = new Dictionary<string, object>();
            // Entries are named data_1, data_2 and so on, in the dictionary's enumeration order.
            var data_key = 1;
            foreach (var kvp in data)
            {
                var key = "FACTORY/" + kvp.Key;
                // BitConverter gives "0A-1B"; removing the dashes leaves "0A1B".
                var valueHex = BitConverter.ToString(kvp.Value).Replace("-", "");
                data_map[$"data_{data_key}"] = new { tag_name = key, tag_value = ("0x" + valueHex) };
                data_key++;
            }
            var serializer = new SerializerBuilder().Build();
            var data_content = serializer.Serialize(new { data = data_map });

            AdvanceFilePath temp_filename = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            File.WriteAllText(temp_filename.Path, data_content);

            // The write call passes the YAML input, the erase block size, the size and the output
            // image.
            var args = "write \"" + temp_filename.Path + "\" " + $"{erase_block_size} {size} \"{filename}\"";
            var runner = new WinCommandRunner(logger);
            // Success means only that the runner returned 0 within the 20000 limit it is given.
            return runner.run("\"" + zsg_path + "\" " + args, 20000) == 0;
        }
        /// <summary>
        /// This is the number of tag entries currently held, which is what to_nvs_file would write.
        /// </summary>
        public virtual int count_of_prepare_program_data()
        {
            return data.Count;
        }
    }
}
