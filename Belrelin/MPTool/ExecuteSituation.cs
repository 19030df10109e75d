/*
 * Selects whether a step runs always, only on pass, or only on fail.
 */
using System.Xml.Serialization;

namespace Belrelin.MPTool
{
    public enum ExecuteSituation
    {
        Always,
        OnlyPass,
        OnlyFail
    }
}
