/*
 * Grouping level for APT DUT, under which GYRO, FLASH, OTP_SET, PV_GET, RRAM and SECJRNL register.
 * It consumes only its own token and does nothing in Run. It reports that the DUT side needs
 * initialising and the AG side does not.
 */
namespace Belrelin.CLI
{
    [CliCmdDesc("DUT", typeof(CliCmd_APT))]
    class CliCmd_APT_DUT : CliCmd_APT_SubCmdBase
    {
        public override bool is_need_init_dut { get => true; }
        public override bool is_need_init_ag { get => false; }

        public override SetParamRetVar SetParameter(string[] param, int arg_start_index)
        {
            SetParamRetVar setParamRetVar = new SetParamRetVar
            {
                msg = "success",
                ret = CommandStatus.Success,
                next_task_start_index = arg_start_index + 1,
            };
            return setParamRetVar;
        }

        public override ReturnVar<CommandStatus> Run()
        {
            return new ReturnVar<CommandStatus> { msg = $"success", ret = CommandStatus.Success };
        }
    }
}
