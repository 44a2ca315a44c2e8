// Stand-in for what Windows' shell32, user32 and kernel32 give Explorer's process: drop lists
// (DragQueryFile), menus kept in memory (CreatePopupMenu, InsertMenuItem) and the Windows NT version.
// Below them, the host's side that examples/ExplorerHost and the tests use as Explorer would.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Calbelia.ShellExt
{
	public partial class ShellAPI
	{
		public class MenuItem
		{
			public int Id;
			public string Text;
			public bool Grayed;
			public bool Separator;
			public int SubMenu;
		}

		private static readonly Dictionary<uint, string[]> dropLists = new Dictionary<uint, string[]>();
		private static readonly Dictionary<int, List<MenuItem>> menus = new Dictionary<int, List<MenuItem>>();
		private static int lastHandle;

		/// <summary>The number of files with 0xFFFFFFFF, else the iFile-th name, cut to cch - 1 characters.</summary>
		public static uint DragQueryFile(uint hDrop, uint iFile, StringBuilder lpszFile, int cch)
		{
			string[] files = dropLists[hDrop];
			if (iFile == 0xFFFFFFFF)
				return (uint)files.Length;
			string name = files[iFile];
			if (name.Length >= cch)
				name = name.Substring(0, cch - 1);
			lpszFile.Length = 0;
			lpszFile.Append(name);
			return (uint)name.Length;
		}

		public static int CreatePopupMenu()
		{
			menus[++lastHandle] = new List<MenuItem>();
			return lastHandle;
		}

		/// <summary>By position only, as the extensions call it; a position past the end appends.</summary>
		public static int InsertMenuItem(uint hMenu, uint uItem, int fByPosition, ref MENUITEMINFO mii)
		{
			List<MenuItem> items = menus[(int)hMenu];
			MenuItem item = new MenuItem();
			if ((mii.fMask & 0x10) != 0) // MIIM_TYPE
			{
				item.Separator = (mii.fType & 0x800) != 0; // MFT_SEPARATOR
				item.Text = item.Separator ? null : mii.dwTypeData;
			}
			if ((mii.fMask & 0x2) != 0) // MIIM_ID
				item.Id = mii.wID;
			if ((mii.fMask & 0x1) != 0) // MIIM_STATE
				item.Grayed = (mii.fState & 0x3) != 0; // MFS_GRAYED
			if ((mii.fMask & 0x4) != 0) // MIIM_SUBMENU
				item.SubMenu = mii.hSubMenu;
			items.Insert((int)Math.Min(uItem, (uint)items.Count), item);
			return 1;
		}

		// The host's side.

		public static uint CreateDropList(params string[] files)
		{
			dropLists[(uint)++lastHandle] = files;
			return (uint)lastHandle;
		}

		public static MenuItem[] GetMenuItems(int hMenu)
		{
			return menus[hMenu].ToArray();
		}

		/// <summary>
		/// Runs the call as in Explorer's process: Environment.OSVersion says Windows NT 5.1. Mono's
		/// Windows Forms reads the platform from it too, so only the call sees Windows.
		/// </summary>
		public static void AsWindowsNT(Action call)
		{
			FieldInfo os = typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic);
			object own = os.GetValue(null);
			os.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(5, 1, 2600, 0)));
			try
			{
				call();
			}
			finally
			{
				os.SetValue(null, own);
			}
		}
	}
}
