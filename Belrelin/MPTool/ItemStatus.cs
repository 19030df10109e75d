/*
 * Per-item states: ready, running, pass, fail, retry and terminate.
 */
namespace Belrelin.MPTool
{
    public enum ItemStatus
    {
        ready,
        running,
        pass,
        fail,
        retry,
        terminate
    }
}
