/*
 * Declares a callback that reports a collection's overall status and its last item.
 */
namespace Belrelin.GUI
{
    public delegate void TaskCollectionReport(ItemCollectionStatus isAllsuccess, MPItem lastitem);
}
