/*
 * Extends a CommandStatus ReturnVar with an integer start index that defaults to zero.
 */
namespace Belrelin.MPTool
{
    public class SetParamRetVar : ReturnVar<RennoDor.CommandStatus>
    {
        public int next_task_start_index = 0;
    }
}
