namespace Belrelin.Common
{
    /// <summary>
    /// Locks shared by all device threads.
    /// </summary>
    public class LockMgr
    {
        public static LockMgr Inst { get; } = new LockMgr();

        /// <summary>
        /// Taken while the custom-data hooks run, so one device at a time uses their files.
        /// </summary>
        public readonly object get_custom_data_lock = new object();
    }
}
