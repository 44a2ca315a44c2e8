/*
 * Maps rule actions to localized menu text, and hands an action plus a list of files to the helper
 * program ProAction.exe. The constructor swaps each field's resource key for its localized string,
 * so GetActionText returns display text only after construction. DoAction builds a command line of
 * the mode number, the action number and each path quoted by QuoteArgument. If a process with the
 * helper's name is already running, DoAction brings a window of it to the front and starts no new
 * process.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using Calbelia.Windows.COMClasses;
using Calbelia.Pen.Utils;
using Calbelia.Pen.Document;
using Calbelia.Pen.RuleManager;
using Calbelia.ShellExt;

namespace Calbelia.Pen.MyPenDocuments
{
	public class ActionHelper
	{
		/// <summary>
		/// Each of these fields holds a resource key until the constructor replaces it with the
		/// localized string for that key.
		/// </summary>
		public string SendMail = "MenuSendMail";
		public string ToDo = "MenuTodo";
		public string Word = "MenuWord";
		public string PostIt = "MenuPostIt";
		public string SaveAsImage = "MenuSaveAsImage";
		public string Appointment = "MenuAppointment";

		public ActionHelper()
		{
			Appointment = LResManager.GetString( UIPackage.PackageShellExt, Appointment );
			SendMail = LResManager.GetString( UIPackage.PackageShellExt, SendMail );
			Word = LResManager.GetString( UIPackage.PackageShellExt, Word );
			PostIt = LResManager.GetString( UIPackage.PackageShellExt, PostIt );
			ToDo = LResManager.GetString( UIPackage.PackageShellExt, ToDo );
			SaveAsImage = LResManager.GetString( UIPackage.PackageShellExt, SaveAsImage);
		}


		public string GetActionText( RuleConst.ActionEnum action )
		{
			string ret;
			switch ( action )
			{
				case RuleConst.ActionEnum.Appointment: ret=Appointment; break;
				case RuleConst.ActionEnum.SendMail: ret = SendMail; break;
				case RuleConst.ActionEnum.Word: ret = Word; break;
				case RuleConst.ActionEnum.PostIt: ret = PostIt; break;
				case RuleConst.ActionEnum.Todo: ret = ToDo; break;
				case RuleConst.ActionEnum.SaveAsImage: ret = SaveAsImage; break;
				// Any action without a case here, including values outside the enum, gets an empty
				// string.
				default: ret = "";break; 

			}
			return ret;
		}
		// static because used by Activity.cs
		public static void DoAction( RuleConst.ActionEnum action, string[] files )
		{
			// The argument line takes the form `<mode> <action> "file1" "file2"`, with every file
			// quoted separately.
			string arg = Convert.ToInt32(RuleConst.ProcessActionMode.FromContextMenu).ToString() 
				+" "+Convert.ToInt32( action).ToString();
			foreach( string s in files )
			{
				arg+=" "+QuoteArgument( s );
			}
			
			// The executable name is appended to the application path with no separator added. The
			// same path is also used as the working directory.
			ProcessStartInfo pci = new ProcessStartInfo( LRegManager.GetApplicationPath()+"ProAction.exe", arg );


					pci.CreateNoWindow = true;
					// UseShellExecute must be false for CreateNoWindow to take effect.
					pci.UseShellExecute = false;
					pci.WorkingDirectory = LRegManager.GetApplicationPath();

					pci.WindowStyle = ProcessWindowStyle.Hidden;

			// Process names carry no extension, so this looks up "ProAction".
			Process [] myproc = Process.GetProcessesByName( System.IO.Path.GetFileNameWithoutExtension("ProAction.exe") );
			if (myproc.Length!=0)
			{
				string title = LResManager.GetString(UIPackage.PackageShellExt,"ActionExportAsImageDialogTitle");
				// If the localized export-as-image dialog is open, that dialog is brought forward.
				// Otherwise the main window of the first matching process is.
				IntPtr handle=Win32.FindWindow(null, title);
				if (handle != IntPtr.Zero)
					Win32.SetForegroundWindow(handle);
				else
					Win32.SetForegroundWindow(myproc[0].MainWindowHandle);
			}
			else
			{
				// Waits at most 3000 ms for the new process to reach an idle input state.
				Process.Start( pci ).WaitForInputIdle( 3000 );
			}

		}

		/// <summary>
		/// Wraps a path in quotes using Windows command-line escaping. A run of backslashes is
		/// doubled, plus one more, before a quote. It is doubled at the end and left unchanged
		/// elsewhere. Examples: a"b becomes "a\"b", a\"b becomes "a\\\"b", and C:\dir\ becomes
		/// "C:\dir\\". Null becomes "".
		/// </summary>
		private static string QuoteArgument( string s )
		{
			StringBuilder sb = new StringBuilder( "\"" );
			int backslashes = 0;
			foreach( char c in ( s ?? "" ) )
			{
				if ( c == '\\' )
				{
					backslashes++;
					continue;
				}
				sb.Append( '\\', c == '"' ? backslashes * 2 + 1 : backslashes );
				backslashes = 0;
				sb.Append( c );
			}
			sb.Append( '\\', backslashes * 2 );
			sb.Append( '"' );
			return sb.ToString();
		}
	}
}
