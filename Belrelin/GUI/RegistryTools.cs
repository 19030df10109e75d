/*
 * Reads, writes and deletes named values under HKEY_CURRENT_USER\Software\<app_name>. Every call
 * opens Software for writing and creates the app subkey if it is missing, including calls that
 * only read or delete.
 */
using Microsoft.Win32;

namespace Belrelin.GUI
{
    public class RegistryTools
    {
        // 從登錄機碼中刪除指定的鍵值
        public static void DeleteSetting(string app_name, string name)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            RegistryKey sk1 = rk.CreateSubKey(app_name);
            try
            {
                // The empty catch makes deleting a missing value, or any other failure here, a
                // silent no-op.
                sk1.DeleteValue(name);
            }
            catch
            {
            }
        }
        // 從登錄機碼中讀出指定的鍵值
        public static object GetSetting(string app_name, string name, object default_value)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            RegistryKey sk1 = rk.CreateSubKey(app_name);
            // When the value name does not exist, default_value is returned.
            return sk1.GetValue(name, default_value);
        }
        // 將指定的名稱/值寫入到登錄機碼中
        public static void SaveSetting(string app_name, string name, object value)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            RegistryKey sk1 = rk.CreateSubKey(app_name);
            sk1.SetValue(name, value);
        }
    }
}
