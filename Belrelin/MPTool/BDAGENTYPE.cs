/*
 * Chooses whether the address is generated automatically or assigned manually.
 */
using System.ComponentModel;

namespace Belrelin.MPTool
{
    public enum BDAGENTYPE
    {

        [Description("Auto generate address")]
        BDATYPE_AUTO,

        [Description("Manual assignment")]
        BDATYPE_MANUAL
    }
}
