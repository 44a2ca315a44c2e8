/*
 * Imports two user32 functions: one finds a top-level window by class or title, the other brings
 * it to the front.
 */
using System;
using System.Runtime.InteropServices;

namespace Calbelia.Pen.Utils
{
	public class Win32
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
