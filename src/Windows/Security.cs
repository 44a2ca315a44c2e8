using System;
using System.Runtime.InteropServices;
using Calbelia.Windows.COMDefinition;

namespace Calbelia.Windows
{
	public class Security
	{
		public Security()
		{
		}

		/// <summary>IObjectSafety's answers for an object that is not safe for untrusted script: it claims no option.</summary>
		public static int GetNoSafetyOptions(ref uint pdwSupportedOptions, ref uint pdwEnabledOptions)
		{
			// Zero in both masks claims neither safe-for-scripting nor safe-for-initialization.
			pdwSupportedOptions = 0;
			pdwEnabledOptions = 0;
			return (int)COMConst.HRESULT.S_OK;
		}

		/// <summary>IObjectSafety's answer for an object that is not safe for untrusted script: it refuses to have an option enabled.</summary>
		public static int RefuseSafetyOptions(uint dwOptionSetMask, uint dwEnabledOptions)
		{
			// Succeeds only when no option is turned on, e.g. mask 1 with enabled 0 gives S_OK,
			// and mask 1 with enabled 1 gives E_FAIL.
			return (dwOptionSetMask & dwEnabledOptions) == 0 ? (int)COMConst.HRESULT.S_OK : (int)COMConst.HRESULT.E_FAIL;
		}

		[ComImport, Guid("cb5bdc81-93c1-11cf-8f20-00805f2cd064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IObjectSafety
		{
			/// <summary>
			/// PreserveSig returns the HRESULT to the caller as an int instead of raising an
			/// exception.
			/// </summary>
			[PreserveSig]int GetInterfaceSafetyOptions(ref Guid riid, ref uint pdwSupportedOptions, ref uint pdwEnabledOptions);
			[PreserveSig]int SetInterfaceSafetyOptions(ref Guid riid, uint dwOptionSetMask, uint dwEnabledOptions);
		}
	}
}
