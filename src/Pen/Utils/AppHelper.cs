using System.Diagnostics;

namespace Calbelia.Pen.Utils
{
	public class AppHelper
	{
		/// <summary>Starts the suite's program with the arguments, in the suite's folder.</summary>
		public static void LaunchApp(string app, string args)
		{
			string folder = LRegManager.GetApplicationPath();
			ProcessStartInfo start = new ProcessStartInfo(folder + app, args);
			start.UseShellExecute = false;
			start.WorkingDirectory = folder;
			Process.Start(start);
		}

		/// <summary>The shell's open command for the suite's program.</summary>
		public static string ShellAppPath(string app)
		{
			return "\"" + LRegManager.GetApplicationPath() + app + "\" \"%1\"";
		}
	}

	public class Download
	{
		public static void StartDownload()
		{
			AppHelper.LaunchApp("Download.exe", "");
		}
	}
}
