using System;
using System.Runtime.InteropServices;

namespace Calbelia.Windows
{
	public class Security
	{
		public Security()
		{
		}

		[ComImport, Guid("cb5bdc81-93c1-11cf-8f20-00805f2cd064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IObjectSafety
		{
			[PreserveSig]int GetInterfaceSafetyOptions(ref Guid riid, ref uint pdwSupportedOptions, ref uint pdwEnabledOptions);
			[PreserveSig]int SetInterfaceSafetyOptions(ref Guid riid, uint dwOptionSetMask, uint dwEnabledOptions);
		}
	}
}
