/*
 * Adds or removes an extension's entry under the machine-wide Approved key, with the GUID as the
 * value name and the display name as its data. Removal does nothing if the key or the value is
 * missing.
 */
using Microsoft.Win32;

namespace Calbelia.ShellExt
{
	public partial class ShellAPI
	{
		public const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

		/// <summary>Lists the extension among those that Explorer may load.</summary>
		public static void ApproveShellExt(string guid, string name)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ApprovedKey))
			{
				key.SetValue(guid, name);
			}
		}

		public static void RemoveShellExtApprovale(string guid)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ApprovedKey, true))
			{
				if (key != null)
					key.DeleteValue(guid, false);
			}
		}
	}
}
