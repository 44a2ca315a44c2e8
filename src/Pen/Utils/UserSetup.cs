using System.IO;

namespace Calbelia.Pen.Utils
{
	public class UserSetup
	{
		/// <summary>
		/// Gives every folder below the root that has no desktop.ini a copy of the root's, and marks it
		/// as a customised folder, so that it shows the root's web view too.
		/// </summary>
		public static void CreateInSubFolders(DirectoryInfo root)
		{
			FileInfo rootIni = new FileInfo(Path.Combine(root.FullName, "desktop.ini"));
			if (!rootIni.Exists)
				return;
			foreach (DirectoryInfo folder in root.GetDirectories("*", SearchOption.AllDirectories))
			{
				string ini = Path.Combine(folder.FullName, "desktop.ini");
				if (!File.Exists(ini))
				{
					rootIni.CopyTo(ini);
					folder.Attributes |= FileAttributes.System;
				}
			}
		}
	}
}
