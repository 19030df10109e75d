/*
 * Writes a sample user bin XML file. SetParameter takes the output path from the FILE USERBIN
 * parent, and Run serializes a UserBins object holding one example entry to it.
 */
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.XML;

namespace Belrelin.CLI
{
    //<Command name="FILE USERBIN &lt;in_file&gt; GENTEMP" description="Create an user bin file template."/>

    [CliCmdDesc("GENTEMP", typeof(CliCmd_FILE_USERBIN))]
    class CliCmd_FILE_USERBIN_GENTEMP : CliCmd_Base
    {
        public static string CMD = "FILE USERBIN <in_file> GENTEMP";
        string output_file_path;

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            var result = new SetParamRetVar() { msg = "no error", ret = CommandStatus.Success, next_task_start_index = arg_start_index + 1 };

            // The path shown as <in_file> in CMD is where the template is written.
            output_file_path = (parent as CliCmd_FILE_USERBIN).file_path;

            return result;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            var result = new ReturnVar<CommandStatus>() { ret = CommandStatus.Success, msg = "no error" };

            var x = new UserBins();
            // The sample entry loads at 0x5000 into a region from 0x5000 to 0x5FFF, which is
            // 0x1000 bytes long.
            x.bins.Add(new Bin
            {
                name = "TEST",
                path = @"Z:\test.bin",
                address = 0x5000,
                region_start = 0x5000,
                region_size = 0x1000
            });

            // The serializer is fetched from the DI container rather than created here.
            DIMgr.get<XmlSer>().SerializeObject(output_file_path, x);
            return result;
        }
    }
}
