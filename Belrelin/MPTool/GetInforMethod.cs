/*
 * Selects how information is obtained: disabled, through the UI, or through an external process.
 */
namespace Belrelin.MPTool
{
    public enum GetInforMethod
    {
        DISABLE,
        BY_UI,
        BY_EXTERNAL_PROCESS
    }
}
