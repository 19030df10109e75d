using System;
using System.IO;
using System.Security.Cryptography;

namespace Belrelin.Common
{
    public static class Md5
    {
        /// <summary>
        /// The MD5 of the file's content as 32 lower-case hex digits.
        /// </summary>
        public static string get_file_md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
