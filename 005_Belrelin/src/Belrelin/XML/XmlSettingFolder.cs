using System;
using System.IO;

namespace Belrelin.XML
{
    public static class XmlSettingFolder
    {
        public static string FOLDER_NAME = "xml_setting";
        /// <summary>
        /// Built once from the application base directory, which already ends with a separator, so
        /// it gives "&lt;base&gt;xml_setting\".
        /// </summary>
        public static string FOLDER_PATH = AppDomain.CurrentDomain.BaseDirectory + FOLDER_NAME + "\\";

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
