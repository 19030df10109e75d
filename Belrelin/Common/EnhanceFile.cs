using System;
using System.IO;
using System.Linq;

namespace Belrelin.Common
{
    /// <summary>
    /// A unique path in the temp folder. The file is not created here; with auto-delete it is
    /// removed when the object is disposed or collected.
    /// </summary>
    public class UniqueTempFilePath : IDisposable
    {
        public string Path { get; protected set; }
        protected bool auto_delete;

        protected UniqueTempFilePath() { }

        protected UniqueTempFilePath(string extension, bool auto_delete)
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            this.auto_delete = auto_delete;
        }

        ~UniqueTempFilePath()
        {
            delete_file();
        }

        public void Dispose()
        {
            delete_file();
            GC.SuppressFinalize(this);
        }

        private void delete_file()
        {
            try
            {
                if (auto_delete && File.Exists(Path))
                {
                    File.Delete(Path);
                }
            }
            catch (Exception)
            {
                // A file still in use stays in the temp folder.
            }
        }

        public override string ToString()
        {
            return Path;
        }
    }

    /// <summary>
    /// Either a temp path from EnhanceFile or a given path, which is never deleted.
    /// </summary>
    public class AdvanceFilePath : UniqueTempFilePath
    {
        public AdvanceFilePath(string path)
        {
            Path = path;
        }

        internal AdvanceFilePath(string extension, bool auto_delete) : base(extension, auto_delete) { }
    }

    public static class EnhanceFile
    {
        public static AdvanceFilePath GetAutoDeleteTempFileName(string extension)
        {
            return new AdvanceFilePath(extension, true);
        }

        /// <summary>
        /// The file outlives the returned object, for paths handed on after the call.
        /// </summary>
        public static AdvanceFilePath GetTempFileName(string extension)
        {
            return new AdvanceFilePath(extension, false);
        }

        /// <summary>
        /// Returns null when the file can't be written.
        /// </summary>
        public static UniqueTempFilePath WriteAllTextToTempFile(string text, string extension)
        {
            var file = GetAutoDeleteTempFileName(extension);
            try
            {
                File.WriteAllText(file.Path, text);
            }
            catch (Exception)
            {
                return null;
            }
            return file;
        }

        /// <summary>
        /// True when the CSV holds no data row, only a header or nothing.
        /// </summary>
        public static bool is_null_csv_file(string path)
        {
            return File.ReadLines(path).Count(line => line.Trim().Length > 0) <= 1;
        }
    }
}
