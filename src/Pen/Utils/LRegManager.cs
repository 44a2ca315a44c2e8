using System.IO;
using Microsoft.Win32;

namespace Calbelia.Pen.Utils
{
	public class LRegManager
	{
		/// <summary>The suite's key, under HKEY_LOCAL_MACHINE for the install, under HKEY_CURRENT_USER for the user's settings.</summary>
		public const string PenKey = @"SOFTWARE\Calbelia\Pen";

		/// <summary>The suite's program folder, with a trailing separator.</summary>
		public static string GetApplicationPath()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PenKey))
			{
				string path = key == null ? "" : (string)key.GetValue("InstallPath", "");
				if (path != "" && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
					path += Path.DirectorySeparatorChar;
				return path;
			}
		}
	}
}
