/*
 * Checks one service on each call by reading a DWORD under the current user's Services key, with
 * nothing cached. A missing key or value counts as off, and only the value 1 counts as on. A value
 * that is not numeric makes Convert.ToInt32 throw.
 */
using System;
using Microsoft.Win32;
using Calbelia.Pen.Utils;

namespace Calbelia.Pen.RuleManager
{
	/// <summary>The services that the user has, from the user's settings: a DWORD each, 1 when available.</summary>
	public class LRuleManager
	{
		public const string ServicesKey = LRegManager.PenKey + @"\Services";

		public static bool IsEmailAvailable { get { return IsAvailable("Email"); } }
		public static bool IsCalendarAvailable { get { return IsAvailable("Calendar"); } }
		public static bool IsWordAvailable { get { return IsAvailable("Word"); } }
		public static bool IsPostItAvailable { get { return IsAvailable("PostIt"); } }
		public static bool IsToDoAvailable { get { return IsAvailable("ToDo"); } }

		private static bool IsAvailable(string service)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ServicesKey))
			{
				return key != null && Convert.ToInt32(key.GetValue(service, 0)) == 1;
			}
		}
	}
}
