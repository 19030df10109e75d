/*
 * Keeps a most-recent-first list of setting file paths, capped at num_files, and stores it in the
 * registry under the application name. It is loaded in the constructor, and every change rewrites
 * all the slots. The value names include the currently selected tool setting, so each tool setting
 * has its own list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Belrelin.Common;

namespace Belrelin.GUI
{
    public class TaskSettingFilePathHelper
    {
        /// <summary>
        /// Index 0 is the most recent file, and GetLastFile returns it.
        /// </summary>
        public List<FileInfo> FileInfos;
        private string ApplicationName;
        private int NumFiles;

        public TaskSettingFilePathHelper(string application_name, int num_files)
        {
            this.ApplicationName = application_name;
            this.NumFiles = num_files;
            this.FileInfos = new List<FileInfo>();
            LoadFiles();
        }

        /// <summary>
        /// Moves file_name to the front and drops the oldest entry past NumFiles. For example, with
        /// NumFiles 3 and [a,b,c], adding b gives [b,a,c], then adding d gives [d,b,a].
        /// </summary>
        internal void AddFile(string file_name)
        {
            RemoveFileInfo(file_name);

            FileInfos.Insert(0, new FileInfo(file_name));
            if (FileInfos.Count > NumFiles) FileInfos.RemoveAt(NumFiles);

            SaveFiles();
        }

        /// <summary>
        /// Returns null when the list is empty.
        /// </summary>
        internal string GetLastFile()
        {
            if (FileInfos.Count > 0)
                return FileInfos[0].FullName;
            else return null;
        }

        internal void RemoveAll()
        {
            FileInfos.RemoveRange(0, FileInfos.Count);
            SaveFiles();
        }

        internal void RemoveFile(string file_name)
        {
            RemoveFileInfo(file_name);
            SaveFiles();
        }

        /// <summary>
        /// Reads slots 0 to NumFiles-1 and skips empty ones, so gaps close up.
        /// </summary>
        private void LoadFiles()
        {
            for (int i = 0; i < NumFiles; i++)
            {
                string file_name = (string)RegistryTools.GetSetting(ApplicationName, filepath_registry_name(i), "");
                if (!string.IsNullOrEmpty(file_name))
                {
                    FileInfos.Add(new FileInfo(file_name));
                }
            }
        }

        private void RemoveFileInfo(string file_name)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = FileInfos.Count - 1; i >= 0; i--)
            {
                if (FileInfos[i].FullName == file_name)
                    FileInfos.RemoveAt(i);
            }
        }

        /// <summary>
        /// Deletes every slot first, so slots beyond the current count are cleared, then rewrites
        /// the list into consecutive slots from 0.
        /// </summary>
        private void SaveFiles()
        {
            // Save the values.
            for (int i = 0; i < NumFiles; i++)
            {
                RegistryTools.DeleteSetting(ApplicationName, filepath_registry_name(i));
            }

            int index = 0;
            foreach (FileInfo file_info in FileInfos)
            {
                RegistryTools.SaveSetting(ApplicationName, filepath_registry_name(index), file_info.FullName);
                index++;
            }
        }

        private string filepath_registry_name(int i)
        {
            string item_name = GuiSetting.Inst.selected_tool_setting.name;
            // For example, tool "X" and i=2 give "FilePath_X_2".
            return "FilePath_" + item_name + "_" + i.ToString();
        }

    }
}    // End: namespace
