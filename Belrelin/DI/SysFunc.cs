/*
 * Wraps three System.IO.File methods in delegate types and hands each one to
 * DIMgr.register_static_function; each delegate type name mirrors the File member it wraps.
 */
namespace Belrelin.DI
{
    public static class SysFunc
    {
        public delegate bool File__Exists(string path);
        public delegate string[] File__ReadAllLines(string path);
        public delegate string File__ReadAllText(string path);
        public static void setup_system_functions()
        {
            DIMgr.register_static_function(new File__Exists(System.IO.File.Exists));
            DIMgr.register_static_function(new File__ReadAllText(System.IO.File.ReadAllText));
            DIMgr.register_static_function(new File__ReadAllLines(System.IO.File.ReadAllLines));
        }
    }
}
