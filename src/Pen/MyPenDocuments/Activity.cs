/*
 * COM objects that let shell and web-view script act on Explorer selections and add columns to
 * Explorer's details view. ExplorerObj keeps the raw selection object and turns it into a path
 * array on first use, by late-bound calls to Count, Item and Path. Activity's action methods each
 * reset that selection and pass the paths to ActionHelper.DoAction. ActivityHelper and
 * ActionHelper turn enum values into localized text for Column. Column serves six text columns for
 * .pen files and caches each file's values until its last-write time changes. Column's Initialize
 * must run before GetItemData, because it creates the shared helpers.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Win32;
using Calbelia.Windows.COMClasses;
using Calbelia.Pen.Utils;
using Calbelia.Pen.Document;
using Calbelia.Pen.RuleManager;
using Calbelia.ShellExt;
using Calbelia.Windows.COMDefinition;
using IObjectSafety = Calbelia.Windows.Security.IObjectSafety;
using Security = Calbelia.Windows.Security;


namespace Calbelia.Pen.MyPenDocuments
{
	public class ExplorerObj : IObjectSafety
	{
		const string guidval="{C2A94D75-707A-4041-AC1A-64AB73B8F030}";
		/// <summary>
		/// m_objfiles is the selection object last given to SelectionChanged. thefiles caches the
		/// paths taken from it, and null means not yet extracted.
		/// </summary>
		private object m_objfiles =null;
		private string[] thefiles = null;

		public ExplorerObj()
		{
		}

		public void SelectionChanged( object ofiles )
		{
			// Clearing thefiles makes the next read of m_files extract the paths again from the
			// new object.
			m_objfiles = ofiles;
			// lazyinit
			thefiles = null;
		}

		/// <summary>
		/// A null result is not cached as a value, so an empty or unreadable selection is extracted
		/// again on every read.
		/// </summary>
		protected string[] m_files
		{
			get
			{
				//lazy evaluation
				if ( thefiles == null )
				{
					thefiles = ExtractFileList();
				}
				return thefiles;
			}
		}

		/// <summary>
		/// Reads the selection through reflection, so any object with a Count property, an
		/// Item(int) method and items that have a Path property works. It returns null for a null
		/// object, a zero count, or any exception.
		/// </summary>
		private string[] ExtractFileList()
		{
			try
			{
				if ( m_objfiles==null )
				{
					return null;
				}
				int cnt = (int)m_objfiles.GetType().InvokeMember( "Count", BindingFlags.GetProperty, null, m_objfiles, null );
				if ( cnt>0 )
				{
					string [] filelist = new string[cnt];
					for( int i=0; i<cnt; i++ )
					{
						object[] args = new object[1];
						args[0] = i;
						
						// Items are fetched with indexes 0 to cnt-1.
						object oitem = m_objfiles.GetType().InvokeMember( "Item", BindingFlags.InvokeMethod,null, m_objfiles, args );
						filelist[i] = (string)oitem.GetType().InvokeMember( "Path", BindingFlags.GetProperty, null, oitem, null );
					}
					return filelist;
				}
				else
				{
					return null;
				}
			}
			catch( Exception )
			{
				return null;
			}
		}
		#region IObjectSafety
		// Not safe for untrusted script: its members start programs with the arguments given and
		// write into the folders named.
		int IObjectSafety.GetInterfaceSafetyOptions(ref Guid riid, ref uint pdwSupportedOptions, ref uint pdwEnabledOptions)
		{
			return Security.GetNoSafetyOptions(ref pdwSupportedOptions, ref pdwEnabledOptions);
		}

		int IObjectSafety.SetInterfaceSafetyOptions(ref Guid riid, uint dwOptionSetMask, uint dwEnabledOptions)
		{
			return Security.RefuseSafetyOptions(dwOptionSetMask, dwEnabledOptions);
		}
		#endregion

	}


	/// <summary>
	/// AutoDual exposes the public members to late-bound script callers. The COM registration
	/// functions below approve the class as a shell extension.
	/// </summary>
	[Guid("2AE106E7-922E-41d0-93DA-7A8CD79A44E8"), ClassInterface( ClassInterfaceType.AutoDual ), ComVisible(true) ]public class Activity : ExplorerObj
	{
		const string guidval="{2AE106E7-922E-41d0-93DA-7A8CD79A44E8}";
		#region Query Users Services

		/// <summary>
		/// This functions return weither the Email Services are available or not.
		/// </summary>
		public bool IsEmailAvailable{ get { return LRuleManager.IsEmailAvailable; } }
		/// <summary>
		/// This functions return weither the Calendar Services are available or not.
		/// </summary>
		public bool IsCalendarAvailable { get { return LRuleManager.IsCalendarAvailable; } }
		/// <summary>
		/// This functions return weither the Word Services are available or not.
		/// </summary>
		public bool IsWordAvailable		{ get { return LRuleManager.IsWordAvailable; } }
		/// <summary>
		/// This functions return weither the PostIt Services are available or not.
		/// </summary>
		public bool IsPostItAvailable	{ get { return LRuleManager.IsPostItAvailable; } }
		/// <summary>
		/// This functions return weither the ToDo Services are available or not.
		/// </summary>
		public bool IsToDoAvailable		{ get { return LRuleManager.IsToDoAvailable; } }

		/// <summary>
		/// This is true for NT version 5.1 and every later version. For example, 6.0 also returns
		/// true.
		/// </summary>
		public bool IsWindowsXP { get {  
			return	Environment.OSVersion.Platform == PlatformID.Win32NT 
										&& (Environment.OSVersion.Version >= new Version(5, 1));
		} }
		#endregion

		public void CreateNote(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.Word, ofiles );
		}

		public void CreateCalEntry(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.Appointment, ofiles );
		}

		public void CreateEMail(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.SendMail, ofiles );
		}

		public void CreateToDo(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.Todo, ofiles );
		}

		public void CreatePostIt(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.PostIt, ofiles );
		}

		public void SaveAsImage(object ofiles)
		{
			DoAction( RuleConst.ActionEnum.SaveAsImage, ofiles );
		}

		/// <summary>
		/// Every exception is swallowed, so a script caller gets no error. If m_files is null,
		/// ActionHelper.DoAction throws while looping over it, that exception is caught here, and
		/// no program starts.
		/// </summary>
		private void DoAction( RuleConst.ActionEnum action, object ofiles )
		{
			try
			{
				// This must come before reading m_files, or the cached paths of an earlier
				// selection would be used.
				SelectionChanged( ofiles );
				ActionHelper.DoAction( action, m_files );
			}
			catch( Exception  )
			{}
		}


		public void LaunchSettings()
		{
			AppHelper.LaunchApp( "LAPCP.exe", "" );
		}

		public void LaunchDownload()
		{
			Download.StartDownload();
		}

		public void LaunchSearch( string arg )
		{
			AppHelper.LaunchApp( "Finder.exe", arg );
		}

		public void CheckWebView( string rootfolder )
		{
			System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(rootfolder);
			UserSetup.CreateInSubFolders( d );
		}

		public string GetDetails( string filename )
		{
			// A new InfoTip is created on each call.
			return (new InfoTip()).GetShortHTMLDetails( filename );
		}
		#region ShellExt
		[ComRegisterFunction]
		private static void RegisterServer(string registryKey)
		{
			// Runs at COM registration and adds the class to the shell's approved extensions.
			// UnregisterServer removes that entry again.
			ShellAPI.ApproveShellExt(guidval, "Penfile Actions");
		}

		[ComUnregisterFunction]
		private static void UnregisterServer(string registryKey)
		{
			ShellAPI.RemoveShellExtApprovale(guidval);
		}
		#endregion
	}


	/// <summary>
	/// Uses the same key-then-localize pattern as ActionHelper, but for activities.
	/// </summary>
	public class ActivityHelper
	{
		public string DefaultAction = "ActivityCustom";
		public string DoNothing = "ActivityNone";
		public string CreateEMail = "ActivityEMail" ;
		public string CreateNote = "ActivityNote";
		public string CreateToDo = "ActivityToDo";
		public string CreateCalEntry = "ActivityCalend";
		public string CreatePostIt = "ActivityPostIt";

		public ActivityHelper()
		{
			DefaultAction = LResManager.GetString(UIPackage.PackageShellExt,DefaultAction);
			DoNothing = LResManager.GetString(UIPackage.PackageShellExt, DoNothing);
			CreateEMail = LResManager.GetString(UIPackage.PackageShellExt,CreateEMail) ;
			CreateNote = LResManager.GetString(UIPackage.PackageShellExt,CreateNote);
			CreateToDo = LResManager.GetString(UIPackage.PackageShellExt,CreateToDo);
			CreateCalEntry = LResManager.GetString(UIPackage.PackageShellExt,CreateCalEntry);
			CreatePostIt = LResManager.GetString(UIPackage.PackageShellExt,CreatePostIt);
		}

		public string GetActivityText( RuleConst.ActivityEnum activity )
		{
			string ret;
			switch( activity )
			{
				case RuleConst.ActivityEnum.Appointment: ret = CreateCalEntry; break; 
				case RuleConst.ActivityEnum.Default : ret = DefaultAction; break;
				case RuleConst.ActivityEnum.Mail: ret = CreateEMail; break;
				case RuleConst.ActivityEnum.Note: ret = CreateNote; break;
				case RuleConst.ActivityEnum.PostIt: ret = CreatePostIt; break;
				case RuleConst.ActivityEnum.Todo: ret = CreateToDo; break;
				// Any activity without a case here gets the localized "none" text.
				default: ret = DoNothing;break;
			}

			return ret;
		}

	}


#region ColumnHandler
	/// <summary>
	/// A shell column handler. Explorer calls GetColumnInfo with rising indexes to learn the
	/// columns, then calls GetItemData for each file and column.
	/// </summary>
	[Guid("590F6931-DEC5-48eb-9D12-DC367ACD0C16"), ComVisible(true)]public class Column : IColumnProvider
	{
		const string guidval="{590F6931-DEC5-48eb-9D12-DC367ACD0C16}";
		/// <summary>
		/// The handler is registered under HKEY_CLASSES_ROOT at this key, which is named by the
		/// class GUID.
		/// </summary>
		private const string REG_COLUMN = @"Folder\shellex\ColumnHandlers\" + guidval;
		/// <summary>
		/// These two helpers are static and shared by all instances. Each call to Initialize
		/// replaces them.
		/// </summary>
		public static ActionHelper theActions;
		public static ActivityHelper theActivities;
		/// <summary>
		/// theFiles is a newline-terminated list of every path seen so far. A path's position in it
		/// equals its index in FilesData. Both grow by one entry per new path and never shrink.
		/// </summary>
		private string theFiles = "";
		private FileData [] FilesData;

		public Column()
		{
		}

		struct ColumText
		{
			public const string StatusTitle = "StatusTitle";
			public const string LastRuleTitle = "LastRuleTitle";
			public const string ToTitle = "ToTitle";
			public const string SubjectTitle = "SubjectTitle";
			public const string ActivityTitle = "ActivityTitle";
			public const string CreationDateTitle = "CreationDateTitle";
			public const string ModificationDateTitle = "ModificationDateTitle";
			public const string StatusDescription = "StatusDescription";
			public const string LastRuleDescription = "LastRuleDescription";
			public const string ToDescription = "ToDescription";
			public const string SubjectDescription = "SubjectDescription";
			public const string ActivityDescription = "ActivityDescription";
			public const string CreationDateDescription = "CreationDateDescription";
			public const string ModificationDateDescription = "ModificationDateDescription";
			public const string NoRuleHistory = "NoRuleHistory";
			public const string StatusDone = "StatusDone";
			public const string StatusDraft = "StatusDraft";
		}

		/// <summary>
		/// These values are the column pids, and each one is the row of that column's texts in
		/// ColumnTexts.
		/// </summary>
		enum ColumOrder : uint
		{
			Status = 0,
			LastRule,
			To,
			Subject,
			Activity,
			CreationDate
		};

		struct FileData
		{
			public string Name;
			/// <summary>
			/// LastWrite holds the file's last-write time as a string, so it can be compared to
			/// spot a changed file.
			/// </summary>
			public string LastWrite;
			public string Status;
			public string LastRule;
			public string To;
			public string Subject;
			public string Activity;
			public string CreationDate;
		};


		[ComRegisterFunction]
		private static void RegisterServer(string registryKey)
		{
			try
			{
				// The approval and the registry key are written only on the NT platform. Any
				// exception is shown in a message box.
				if( Environment.OSVersion.Platform == PlatformID.Win32NT )
				{
					ShellAPI.ApproveShellExt( guidval, "Penfile Columns" );
					RegistryKey rkClass = Registry.ClassesRoot;
					RegistryKey rkSubKey = rkClass.CreateSubKey(REG_COLUMN);
					rkSubKey.SetValue( "", "PenFile columns" );
					rkSubKey.Close();

				}
			}
			catch (Exception e) { MessageBox.Show(e.ToString()); }

		}

		[ComUnregisterFunction]
		private static void UnregisterServer(string registryKey)
		{
			if( Environment.OSVersion.Platform == PlatformID.Win32NT )
			{
				RegistryKey rkClass = Registry.ClassesRoot;
				// The key is opened only to check that it exists, and it is closed before it is
				// deleted.
				RegistryKey rkColumn = rkClass.OpenSubKey( REG_COLUMN );
				if( rkColumn != null )
				{
					rkColumn.Close();
					rkClass.DeleteSubKey( REG_COLUMN );
				}
				ShellAPI.RemoveShellExtApprovale( guidval );
			}
		}
	
		#region IColumnProvider Members
		int IColumnProvider.Initialize(IntPtr psci)
		{
			// The helpers' constructors load the localized strings that GetItemData uses for the
			// Activity and LastRule columns.
			theActions = new ActionHelper();
			theActivities = new ActivityHelper();
			return 0;
		}

		// Each column's title and description, in ColumOrder.
		private static readonly string[,] ColumnTexts = {
			{ ColumText.StatusTitle, ColumText.StatusDescription },
			{ ColumText.LastRuleTitle, ColumText.LastRuleDescription },
			{ ColumText.ToTitle, ColumText.ToDescription },
			{ ColumText.SubjectTitle, ColumText.SubjectDescription },
			{ ColumText.ActivityTitle, ColumText.ActivityDescription },
			{ ColumText.CreationDateTitle, ColumText.CreationDateDescription },
		};

		int IColumnProvider.GetColumnInfo(uint dwIndex, out SHCOLUMNINFO psci)
		{
			psci = new SHCOLUMNINFO();
			// Indexes 0 to 5 describe a column. Index 6 or higher returns S_FALSE, which ends
			// Explorer's enumeration.
			if (dwIndex >= ColumnTexts.GetLength(0))
				return (int)COMConst.HRESULT.S_FALSE;
			// Using the class GUID as fmtid lets GetItemData recognize its own columns. The pid is
			// the column index.
			psci.scid.fmtid = new Guid(guidval);
			psci.scid.pid = dwIndex;
			psci.vt = (ushort)COMConst.VARIANT.LPSTR;
			psci.fmt = 0; // LVCFMT_LEFT
			psci.wszTitle = LResManager.GetString(UIPackage.PackageShellExt, ColumnTexts[dwIndex, 0]);
			psci.wszDescription = LResManager.GetString(UIPackage.PackageShellExt, ColumnTexts[dwIndex, 1]);
			return (int)COMConst.HRESULT.S_OK;
		}

		int IColumnProvider.GetItemData(IntPtr pscid, IntPtr pscd, IntPtr pvarData)
		{
			try
			{
				SHCOLUMNID scid = (SHCOLUMNID) Marshal.PtrToStructure(pscid, typeof(SHCOLUMNID));
				if (scid.fmtid == new Guid(guidval)) 
				{
					SHCOLUMNDATA columnData = (SHCOLUMNDATA) Marshal.PtrToStructure(pscd, typeof(SHCOLUMNDATA));
					// The extension is lowercased, so ".PEN" matches too. Every other file gets
					// S_FALSE.
					if(columnData.pwszExt.ToLower() == ".pen")
					{
						// define if it is a new file
						bool bNewfile = true;
						int i=0;
						// Split leaves a trailing empty string, because theFiles ends with "\n".
						// For example, with "a\nb\n" and file b, the loop stops with i = 1.
						foreach(string s in theFiles.Split('\n'))
						{
							if (s == columnData.wszFile)
							{
								bNewfile = false;
								break;
							}
							i++;
						}
						if (bNewfile)
						{
							// The new path and its new FilesData slot are added together, which
							// keeps the two indexes aligned.
							theFiles+= columnData.wszFile+"\n";
							FileData [] temp;
							if (FilesData != null)
							{
								temp = new FileData[FilesData.Length+1];
								FilesData.CopyTo(temp,0);
							}
							else
							{
								temp = new FileData[1];
							}
							FilesData = temp;
						}
						DateTime lastpen = System.IO.File.GetLastWriteTime(columnData.wszFile);
						FileData thefile;
						// if new element or must update
						if(bNewfile || FilesData[i].LastWrite!=lastpen.ToString())
						{
							thefile = new FileData();
							RuleConst.ActionEnum actionFile;
							RuleConst.ActivityEnum activity ;
							bool IsDone;
							string Subject;
							bool IsForceSubject;
							string To;
							DateTime LastSchedule;
							DateTime FirstSchedule;
							DateTime LastLocation;
							LDocument.GetHistory( columnData.wszFile, out FirstSchedule, out LastSchedule, out LastLocation, out actionFile );

							// This call overwrites the three dates from GetHistory, so only
							// actionFile is kept from the first call. The CreationDate column
							// shows LastSchedule from these tags.
							LDocument.GetEditableEmbeddedTags( columnData.wszFile, out activity, out IsDone, out Subject, out IsForceSubject, out To, out LastSchedule, out FirstSchedule, out LastLocation );
							thefile.Activity = Column.theActivities.GetActivityText( activity );
							thefile.CreationDate = LastSchedule.ToString(); 
							thefile.LastRule = Column.theActions.GetActionText( actionFile );
							if ( IsDone )
								thefile.Status = LResManager.GetString( UIPackage.PackageShellExt, ColumText.StatusDone );
							else
								thefile.Status = LResManager.GetString( UIPackage.PackageShellExt, ColumText.StatusDraft );
							thefile.Subject = Subject;
							thefile.To = To;
							thefile.Name = columnData.wszFile;
							thefile.LastWrite = lastpen.ToString();
							// A new file takes the last slot, which was just added. A known file
							// reuses its index i.
							FilesData[bNewfile ? FilesData.Length-1 : i] = thefile;
						}
						else
						{
							thefile = FilesData[i];
						}
						switch ( scid.pid )
						{
							case (uint)Column.ColumOrder.Status:
								Marshal.GetNativeVariantForObject( thefile.Status, pvarData );
								break;
							case (uint)Column.ColumOrder.LastRule:
								Marshal.GetNativeVariantForObject( thefile.LastRule, pvarData );
								break;
							case (uint)Column.ColumOrder.To:
								Marshal.GetNativeVariantForObject( thefile.To, pvarData );
								break;
							case (uint)Column.ColumOrder.Subject:
								Marshal.GetNativeVariantForObject( thefile.Subject, pvarData );
								break;
							case (uint)Column.ColumOrder.Activity:
								Marshal.GetNativeVariantForObject( thefile.Activity, pvarData );
								break;
							case (uint)Column.ColumOrder.CreationDate:
								Marshal.GetNativeVariantForObject( thefile.CreationDate, pvarData );
								break;
							// A pid with no matching column returns S_FALSE and writes no value.
							default:
								return(int)COMConst.HRESULT.S_FALSE;
						}
					}
					else
						return(int)COMConst.HRESULT.S_FALSE;
				}
				else
					return(int)COMConst.HRESULT.S_FALSE;

			}
			catch(Exception e) 
			{ 	
				// Any exception is written to the trace output, and the column is left empty with
				// S_FALSE.
				Trace.WriteLine(e.ToString()); 
				return (int)COMConst.HRESULT.S_FALSE;
			}
			return (int)COMConst.HRESULT.S_OK;
		}

		#endregion
	}
#endregion
}
