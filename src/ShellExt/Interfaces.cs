/*
 * Declares the shell's COM interfaces by their IIDs so that managed classes can implement them and
 * callers can cast COM objects to them. PreserveSig methods return the HRESULT as an int, where 0
 * is S_OK and any other value ends, for example, the column-listing loop. The other methods turn a
 * failing HRESULT into an exception. Initialize is called first, with the data object of the
 * selection, before QueryContextMenu fills the menu.
 */
using System;
using System.Runtime.InteropServices;

namespace Calbelia.ShellExt
{
	[ComImport, Guid("000214E8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IShellExtInit
	{
		[PreserveSig] int Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID);
	}

	[ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextMenu
	{
		/// <summary>
		/// Items take ids from idCmdFirst up to idCmdLast; InvokeCommand later receives an item's
		/// offset from idCmdFirst as its verb.
		/// </summary>
		[PreserveSig] int QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, int idCmdLast, uint uFlags);
		void InvokeCommand(IntPtr pici);
		[PreserveSig] int GetCommandString(uint idCmd, uint uFlags, int pwReserved, ref IntPtr commandString, int cchMax);
	}

	[ComImport, Guid("00021500-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IQueryInfo
	{
		void GetInfoTip(uint dwFlags, ref IntPtr ppwszTip);
		void GetInfoFlags(ref uint pdwFlags);
	}

	[ComImport, Guid("E8025004-1C42-11D2-BE2C-00A0C9A83DA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IColumnProvider
	{
		[PreserveSig] int Initialize(IntPtr psci);
		[PreserveSig] int GetColumnInfo(uint dwIndex, out SHCOLUMNINFO psci);
		[PreserveSig] int GetItemData(IntPtr pscid, IntPtr pscd, IntPtr pvarData);
	}

	/// <summary>Only GetData, IDataObject's first method, is declared.</summary>
	[ComImport, Guid("0000010E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDataObject
	{
		void GetData(ref FORMATETC format, ref STGMEDIUM medium);
	}
}
