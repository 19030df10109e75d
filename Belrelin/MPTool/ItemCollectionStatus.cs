/*
 * Overall state of a set of items: not started, started, some failed, or all succeeded.
 */
namespace Belrelin.MPTool
{
    public enum ItemCollectionStatus
    {
        NonStarted,
        Started,
        SomeFailed,
        AllSuccess
    }
}
