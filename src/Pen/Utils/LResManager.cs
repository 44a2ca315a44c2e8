/*
 * Looks up UI strings through one ResourceManager per package, created on first use and then
 * reused. The lock guards the shared dictionary. The enum member's name forms the last part of the
 * resource name, and a missing key gives null.
 */
using System.Collections.Generic;
using System.Resources;

namespace Calbelia.Pen.Utils
{
	/// <summary>The packages of strings: one .resx each, under Strings.</summary>
	public enum UIPackage
	{
		PackageShellExt,
		InfoTip,
	}

	public class LResManager
	{
		private static readonly Dictionary<UIPackage, ResourceManager> packages = new Dictionary<UIPackage, ResourceManager>();

		public static string GetString(UIPackage package, string key)
		{
			lock (packages)
			{
				if (!packages.ContainsKey(package))
					packages[package] = new ResourceManager("Calbelia.Pen.Utils.Strings." + package, typeof(LResManager).Assembly);
				return packages[package].GetString(key);
			}
		}
	}
}
