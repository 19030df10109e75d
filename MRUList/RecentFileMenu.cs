/*
 * Shows a caller-owned list of files as numbered items in a menu's drop-down and reports a click
 * as the file's full path through FileSelected. The constructor adds a hidden separator and
 * _maxNum hidden items once; Refresh relabels the items and shows one per list entry, so the
 * caller edits the shared list and then calls Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MRUList
{
	/// <summary>
	/// 为ToolStripMenuItem实现历史文件菜单功能
	/// 使用: 
	/// 1、类的构造函数使用那个参数指定历史菜单
	/// 2、类的构造函数使用那个参数FileInfos为“菜单点击获取的FileInfo”队列
	/// 3、类的构造函数中的参数maxnum可以指定历史菜单中最大的菜单项数目
	/// 4、类的构造函数使用的第一时间添加到指定的菜单中，后续更改无须再次添加
	/// </summary>
	public class RecentFileMenu
	{
		public delegate void FileSelectedEventHandler(string file_name);
		public event FileSelectedEventHandler FileSelected = null;

		private ToolStripSeparator Separator;
		private ToolStripMenuItem[] MenuItems;
		private ToolStripMenuItem MiMenu;
		private int _maxNum;
		private List<FileInfo> FileInfos;
		public RecentFileMenu(ToolStripMenuItem menu, List<FileInfo> finfos, int maxnum = 8)
		{
			FileInfos = finfos;
			_maxNum = maxnum;
			MiMenu = menu;
			Separator = new ToolStripSeparator();
			Separator.Visible = false;
			MiMenu.DropDownItems.Add(Separator); // Separator

			MenuItems = new ToolStripMenuItem[_maxNum + 1];
			// Only _maxNum items are created, so the list may hold at most that many files when
			// Refresh runs.
			for (int i = 0; i < _maxNum; i++)
			{
				MenuItems[i] = new ToolStripMenuItem();
				MenuItems[i].Visible = false;
				MiMenu.DropDownItems.Add(MenuItems[i]);
			}

			Refresh();
		}

		public void Refresh()
		{
			Separator.Visible = false;

			for (int i = 0; i < FileInfos.Count; i++)
			{
				MenuItems[i].Text = String.Format("&{0} {1}", (i + 1), FileInfos[i].Name); // 菜单显示名,支持Alt快捷键
				MenuItems[i].Visible = true;
				MenuItems[i].Tag = FileInfos[i]; // 菜单关联值
				// Removing before adding keeps exactly one handler per item across repeated
				// refreshes.
				MenuItems[i].Click -= File_Click;
				MenuItems[i].Click += File_Click; // 菜单点击消息
			}

			for (int i = FileInfos.Count; i < _maxNum; i++)
			{
				MenuItems[i].Visible = false;
				MenuItems[i].Click -= File_Click;
			}
		}

		private void File_Click(object sender, EventArgs e)
		{
			if (FileSelected != null)
			{
				ToolStripMenuItem mi = sender as ToolStripMenuItem;
				FileInfo f = mi.Tag as FileInfo;
				FileSelected(f.FullName);
			}

			Refresh(); // 更改菜单顺序
		}
	}
}
