namespace Belrelin
{
    /// <summary>
    /// Pairs a result value with a message; both fields start at their defaults.
    /// </summary>
    public class ReturnVar<T>
    {
        public T ret;
        public string msg;
        public ReturnVar()
        {
        }
    } //end of ReturnVar 
} // end of namespace
