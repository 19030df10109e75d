using System;
using System.IO;

namespace Belrelin.Common
{
    public static class PathLib
    {
        /// <summary>
        /// The folder of the tool's exe, without a trailing separator.
        /// </summary>
        public static string BASE_PATH_OF_TOOL = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        /// <summary>
        /// A rooted path comes back as it is; a relative one is joined to base_path (the tool's
        /// folder by default). Paths in settings files use backslashes, which are turned into
        /// this system's separator.
        /// </summary>
        public static string get_absolute_path(string path, string base_path = null)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(path))
            {
                return path;
            }
            return Path.Combine(base_path ?? BASE_PATH_OF_TOOL, path);
        }
    }

    /// <summary>
    /// The running module of the MP tool; relative setting paths are resolved against its cwd.
    /// </summary>
    public class BelrelinMpModuleSingleton
    {
        public static BelrelinMpModuleSingleton Inst { get; } = new BelrelinMpModuleSingleton();

        public BelrelinMpModule module { get; } = new BelrelinMpModule();
    }

    public class BelrelinMpModule
    {
        [Obsolete("Resolve relative paths with PathLib.get_absolute_path(path) instead.")]
        public string cwd => PathLib.BASE_PATH_OF_TOOL;
    }
}
