using System;
using System.Runtime.InteropServices;
using Calbelia.Windows.COMClasses;
using Calbelia.ShellExt;
using IObjectSafety = Calbelia.Windows.Security.IObjectSafety;
using Security = Calbelia.Windows.Security;
using Calbelia.Pen.Utils;
using System.Windows.Forms;
using Microsoft.Win32;
using Calbelia.Pen.Document;


namespace Calbelia.Pen.MyPenDocuments {
    [ComVisible(true), Guid("BCE7ED9F-8585-48d1-88FA-0502943CE563")]
    public class InfoTip : PersistFile, IQueryInfo, IObjectSafety {
		const string guid = "{BCE7ED9F-8585-48d1-88FA-0502943CE563}";
		// IID_IQueryInfo: the shellex key Explorer looks up for infotip handlers.
		private const string REG_INFOTIP = "penfile\\shellex\\{00021500-0000-0000-c000-000000000046}";

		private LDocument thedoc;

		// global strings *************************************
		private string Status;
		private string To;
		private string Subject;
		private string Activity;
		private string DueDate;
		private string StartDate;
		private string StartTime;
		private string EndTime;
		private string Reminder;
		private string PenNumber;
		private string LastRule;
		private string CreationDate;
		private string ModificationDate;
		private string LastSynchro;
		private string Size;

		public static ActionHelper theActions = new ActionHelper();
		public static ActivityHelper theActivities = new ActivityHelper();

		public InfoTip(){
			Status = LResManager.GetString(UIPackage.InfoTip, "Status");
			To = LResManager.GetString(UIPackage.InfoTip, "To");
			Subject = LResManager.GetString(UIPackage.InfoTip, "Subject");
			Activity = LResManager.GetString(UIPackage.InfoTip, "Activity");
			DueDate = LResManager.GetString(UIPackage.InfoTip, "DueDate");
			StartDate = LResManager.GetString(UIPackage.InfoTip, "StartDate");
			StartTime = LResManager.GetString(UIPackage.InfoTip, "StartTime");
			EndTime = LResManager.GetString(UIPackage.InfoTip, "EndTime");
			Reminder = LResManager.GetString(UIPackage.InfoTip, "Reminder");
			PenNumber = LResManager.GetString(UIPackage.InfoTip, "PenNumber");
			LastRule = LResManager.GetString(UIPackage.InfoTip, "LastRule");
			CreationDate = LResManager.GetString(UIPackage.InfoTip, "CreationDate");
			ModificationDate = LResManager.GetString(UIPackage.InfoTip, "ModificationDate");
			LastSynchro = LResManager.GetString(UIPackage.InfoTip, "LastSynchro");
			Size = LResManager.GetString(UIPackage.InfoTip, "Size");
		}

		/// <summary>
		/// In short HTML every line, including the last, is prefixed with "&lt;p&gt;"; in plain
		/// mode the last line gets no trailing newline, so splitting on newlines yields no empty
		/// item.
		/// </summary>
		private string AddLastLines(string lines, bool shortHTML)
		{
			if (shortHTML)
			{
				return AddLines(lines, shortHTML);
			}
			else
				return lines;
		}

		private string AddLines(string lines, bool shortHTML)
		{
			if (shortHTML)
			{
				return "<p>" + lines;
			}
			else
				return (lines + Environment.NewLine);
		}

		public string GetShortHTMLDetails(string pszFileName){
			this.Load(pszFileName, 0);
			return this.Construct(true);
		}

		public string GetDetails(string pszFileName){
			this.Load(pszFileName, 0);
			return this.Construct(false);
		}


		/// <summary>
		/// Only the path is stored; the file is opened later, in Construct.
		/// </summary>
		public override void Load(string pszFileName, int dwMode){
			m_FileName = pszFileName;
		}


		/// <param name="shortHTML">
		/// If shortHTML is true, the result will be listed using Short HTML commands which simply contains
		/// tags without context. Those tags delimit the different sections of the shortHTML that will be displayed
		/// in the different tabs of the Infotip.
		/// If shortHTML is false, the result will be much simpler than previously and will be used by the Pen Menu.
		/// </param>
		private string Construct(bool shortHTML){
			string header = "";
			try{
				// The document is read again on every call, so the tooltip always reflects the
				// file as it is on disk now.
				thedoc = new LDocument(m_FileName);
				if (!shortHTML){
					string statusDone;
					if (thedoc.EditableEmbeddedTags.Done == true)
						statusDone = LResManager.GetString(UIPackage.InfoTip, "StatusDone");
					else
						statusDone = LResManager.GetString(UIPackage.InfoTip, "StatusDraft");
					header += this.AddLines(this.Status + statusDone, shortHTML);

					// Each optional field is added only when it carries a value, so empty or
					// default fields leave no blank line.
					if (thedoc.EditableEmbeddedTags.To != null && thedoc.EditableEmbeddedTags.To != "")
						header += this.AddLines(this.To + thedoc.EditableEmbeddedTags.To, shortHTML);

					if (thedoc.EditableEmbeddedTags.Subject != null && thedoc.EditableEmbeddedTags.Subject != "")
						header += this.AddLines(this.Subject + thedoc.EditableEmbeddedTags.Subject, shortHTML);

					if (thedoc.EditableEmbeddedTags.Activity != RuleConst.ActivityEnum.None) 
						header += this.AddLines(this.Activity + theActivities.GetActivityText(thedoc.EditableEmbeddedTags.Activity), shortHTML);

					// DateTime.MinValue marks an unset date; comparing only the date parts ignores
					// any time-of-day.
					if (thedoc.EditableEmbeddedTags.ToDoDueDate.Date != DateTime.MinValue.Date) 
						header += this.AddLines(this.DueDate + thedoc.EditableEmbeddedTags.ToDoDueDate.ToString("d"), shortHTML);

					// Start and end times are shown only when a calendar date is set, since they
					// mean nothing without it.
					if (thedoc.EditableEmbeddedTags.CalendarDate.Date != DateTime.MinValue.Date) 
					{
						header += this.AddLines(this.StartDate + thedoc.EditableEmbeddedTags.CalendarDate.ToString("d"), shortHTML);
						header += this.AddLines(this.StartTime + thedoc.EditableEmbeddedTags.CalendarStartTime.ToString("t"), shortHTML);
						header += this.AddLines(this.EndTime + thedoc.EditableEmbeddedTags.CalendarEndTime.ToString("t"), shortHTML);
					}

					if (thedoc.EditableEmbeddedTags.Reminder == true) 
						header += this.AddLines(this.Reminder + LResManager.GetString(UIPackage.InfoTip, "ReminderActif"), shortHTML);

					if (thedoc.Paper.PenId != null && thedoc.Paper.PenId != "")
						header += this.AddLines(this.PenNumber + thedoc.Paper.PenId, shortHTML);

					// Reads the last history action; the list must hold at least one entry, or the
					// index is -1 and the catch below writes the exception.
					if (thedoc.History.Actions[thedoc.History.Actions.Count - 1].Id != RuleConst.ActionEnum.Save)
						header += this.AddLines(this.LastRule + theActions.GetActionText(thedoc.History.Actions[thedoc.History.Actions.Count - 1].Id), shortHTML);

					if (thedoc.History.LastModified != DateTime.MinValue) 
						header += this.AddLines(this.ModificationDate + thedoc.History.LastModified.ToString("G"), shortHTML);

					if (thedoc.History.LastSynchronized != DateTime.MinValue) 
						header += this.AddLines(this.LastSynchro + thedoc.History.LastSynchronized.ToString("G"), shortHTML);
			
				}
				else
				{
					//short HTML only displayed in the Infotip tabs
					if (thedoc.History.Created != DateTime.MinValue) 
						header += this.AddLines(this.CreationDate + thedoc.History.Created.ToString("G"), shortHTML);

				}

				//common to both
				string[] areasdrawing = thedoc.Paper.GetAreas("drawing");
				// Only the first area named "drawing" gives the size; with no such area the size
				// line is left out.
				if (areasdrawing.Length > 0)
					header += this.AddLastLines(this.Size + thedoc.Paper.Areas.Area(areasdrawing[0]).GetSizeUsingRegionalOptions(), shortHTML);
			
			}catch(Exception e){
				// Any failure writes the exception to the debug output, not a box that would hold
				// the shell, and returns whatever lines were built so far, possibly an empty string.
				System.Diagnostics.Trace.WriteLine(e.ToString());}
			return header;
		}

		//gets the string to put in the tooltip
		void IQueryInfo.GetInfoTip(uint dwFlags,ref IntPtr ppwszTip){
			// The shell frees this buffer with CoTaskMemFree, so it must come from CoTaskMem
			// allocation.
			ppwszTip = Marshal.StringToCoTaskMemUni(Construct(false));
		}

		void IQueryInfo.GetInfoFlags(ref uint pdwFlags){
			pdwFlags = 0;
		}

		// Not safe for untrusted script: it reads the file that it is given.
		int IObjectSafety.GetInterfaceSafetyOptions(ref Guid riid, ref uint pdwSupportedOptions, ref uint pdwEnabledOptions){
			return Security.GetNoSafetyOptions(ref pdwSupportedOptions, ref pdwEnabledOptions);
		}

		int IObjectSafety.SetInterfaceSafetyOptions(ref Guid riid, uint dwOptionSetMask, uint dwEnabledOptions){
			return Security.RefuseSafetyOptions(dwOptionSetMask, dwEnabledOptions);
		}

		[ComRegisterFunction]
		private static void RegisterServer(string registryKey){
			try{
				ShellAPI.ApproveShellExt(guid, "Penfile Infotips");

				// register
				RegistryKey key = Registry.ClassesRoot;
				RegistryKey key2 = key.CreateSubKey(REG_INFOTIP);
				key2.SetValue("", guid);
				key2.Close();
			}catch(Exception e){
				MessageBox.Show(e.ToString());};}

		[ComUnregisterFunction]
		private static void UnregisterServer(string registryKey){
			ShellAPI.RemoveShellExtApprovale(guid);
			Registry.ClassesRoot.DeleteSubKey(REG_INFOTIP, false);
		}
	}
}
