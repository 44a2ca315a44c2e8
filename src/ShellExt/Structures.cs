/*
 * Mirrors the native structures that pass through the shell interfaces. Sequential layout keeps
 * the fields in declared order, and each enum holds only the members that are used.
 */
using System;
using System.Runtime.InteropServices;

namespace Calbelia.ShellExt
{
	public enum CLIPFORMAT : ushort
	{
		CF_HDROP = 15,
	}

	public enum DVASPECT : uint
	{
		DVASPECT_CONTENT = 1,
	}

	public enum TYMED : uint
	{
		TYMED_HGLOBAL = 1,
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct FORMATETC
	{
		public CLIPFORMAT cfFormat;
		public uint ptd;
		public DVASPECT dwAspect;
		public int lindex;
		public TYMED tymed;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct STGMEDIUM
	{
		public TYMED tymed;
		public uint hGlobal;
		public IntPtr pUnkForRelease;
	}

	/// <summary>The 32-bit layout: 48 bytes.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct MENUITEMINFO
	{
		public uint cbSize;
		public uint fMask;
		public uint fType;
		public uint fState;
		public int wID;
		public int hSubMenu;
		public int hbmpChecked;
		public int hbmpUnchecked;
		public int dwItemData;
		/// <summary>
		/// With CharSet.Auto, the string is marshalled as a pointer to text in the platform's
		/// default character set.
		/// </summary>
		public string dwTypeData;
		public uint cch;
		public int hbmpItem;
	}

	/// <summary>The fields up to the verb: a menu command's offset from idCmdFirst.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct INVOKECOMMANDINFO
	{
		public uint cbSize;
		public uint fMask;
		public IntPtr hwnd;
		public uint verb;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SHCOLUMNID
	{
		public Guid fmtid;
		public uint pid;
	}

	/// <summary>
	/// Pack = 1 puts fmt directly after the two-byte vt with no padding, so the fixed-size title
	/// and description follow at exact offsets.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
	public struct SHCOLUMNINFO
	{
		public SHCOLUMNID scid;
		public ushort vt;
		public uint fmt;
		public uint cChars;
		public uint csFlags;
		/// <summary>
		/// ByValTStr stores the text inline: 80 characters including the terminator, so longer
		/// titles are cut to 79.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string wszTitle;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string wszDescription;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SHCOLUMNDATA
	{
		public uint dwFlags;
		public uint dwFileAttributes;
		public uint dwReserved;
		/// <summary>
		/// The extension string is marshalled as a pointer to a separately allocated copy, while
		/// the file path sits inline in 260 characters.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)] public string pwszExt;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszFile;
	}
}
