using System;
using System.IO;

namespace Belrelin.XML
{
    public static class XmlSettingFolder
    {
        public static string FOLDER_NAME = "xml_setting";
        /// <summary>
        /// Built once from the application base directory; it ends with a separator, so file names
        /// are appended directly.
        /// </summary>
        public static string FOLDER_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FOLDER_NAME) + Path.DirectorySeparatorChar;

        public static void check_and_create_xml_setting_folder()
        {
            // CreateDirectory also succeeds when the folder already exists, so this check only
            // saves a call.
            if (!Directory.Exists(FOLDER_PATH))
            {
                Directory.CreateDirectory(FOLDER_PATH);
            }
        }
    }
}
