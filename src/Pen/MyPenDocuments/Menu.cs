/*
 * Adds a context menu to .pen files in the shell and turns a picked entry into a program launch or
 * a document action. The shell calls Initialize first, which keeps the dropped-file handle;
 * QueryContextMenu then reads the file names from that handle, builds the menu and records each
 * entry's command offset in thePenData; InvokeCommand later matches the picked offset against
 * those records. The three calls must come in that order, since each reads fields the one before
 * it wrote. RegisterServer and UnregisterServer add and remove the shell registry keys that point
 * .pen files at this class.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using Calbelia.Windows.COMClasses;
using Calbelia.ShellExt;
using Calbelia.Pen.Utils;
using RManager = Calbelia.Pen.RuleManager;
using IDataObject = Calbelia.ShellExt.IDataObject;
using FORMATETC = Calbelia.ShellExt.FORMATETC;
using STGMEDIUM = Calbelia.ShellExt.STGMEDIUM;
using DVASPECT = Calbelia.ShellExt.DVASPECT;
using TYMED = Calbelia.ShellExt.TYMED;



namespace Calbelia.Pen.MyPenDocuments {
	[Guid("D0D48191-63ED-428f-B0E5-F6DEDDD8B263"), ComVisible(true)]
	public class Menu : IShellExtInit, IContextMenu {
		#region fields
		const string guid = "{D0D48191-63ED-428f-B0E5-F6DEDDD8B263}";

		/// <summary>
		/// Standard Win32 menu flag values, passed as is to the menu calls.
		/// </summary>
		private const uint CMF_NORMAL = 0x00000000;
		private const uint CMF_EXPLORE = 0x00000004;
		private const uint MIIM_STATE = 0x00000001;
		private const uint MIIM_ID = 0x00000002;
		private const uint MIIM_SUBMENU = 0x00000004;
		private const uint MIIM_TYPE = 0x00000010;
		private const uint MFT_SEPARATOR = 0x00000800;
		private const uint MFS_ENABLED = 0x00000000;
		private const uint MFS_GRAYED = 0x00000003;

		/// <summary>
		/// Command offsets below 16 are top-level items, 16 to 31 belong to the actions submenu,
		/// and 32 upward to the properties submenu; InvokeCommand relies on these bands to tell
		/// entries apart.
		/// </summary>
		private const int ActionsFirstId = 16;
		private const int EmbeddedTagsFirstId = 32;

		private IDataObject m_dataObject = null;
		/// <summary>
		/// The shell's HDROP handle, set by Initialize and read by QueryContextMenu through
		/// DragQueryFile.
		/// </summary>
		private uint m_hDrop = 0;

		private PenData thePenData;
		private ActionHelper theAction;

		/// <summary>
		/// The offset one past the last command id used; QueryContextMenu returns it as the count
		/// of ids it used.
		/// </summary>
		private int m_embeddedTagsIndex;
		/// <summary>
		/// One entry per selected file: the full path for a .pen file, an empty string otherwise;
		/// InvokeCommand passes all of them on.
		/// </summary>
		private string[] m_nFiles;
		#endregion fields


		#region construct
		public Menu() {
			theAction = new ActionHelper();
			thePenData = new PenData(theAction);
		}
		#endregion construct

		#region IContextMenu
		int IContextMenu.QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, int idCmdLast, uint uFlags) {
			int index = 0;

			// The menu is built only when none of the low four flag bits is set, or when the
			// explore bit is set.
			if (((uFlags & 0x0000000F) == CMF_NORMAL) || ((uFlags & CMF_EXPLORE) > 0)) {
				// With index 0xFFFFFFFF, DragQueryFile returns the file count instead of a name.
				uint fileCount = ShellAPI.DragQueryFile(m_hDrop, 0xFFFFFFFF, null, 0);
				StringBuilder nFile = new StringBuilder(1024);
				m_nFiles = new string[fileCount];
				
				for (uint i = 0; i < fileCount; i++) {
					uint nameLength = ShellAPI.DragQueryFile(m_hDrop, i, nFile, nFile.Capacity + 1);
					if (nameLength > 0)
					{
						FileInfo fi = new FileInfo(nFile.ToString());
						if (fi.Extension.ToLower() == ".pen")
							m_nFiles[i] = fi.FullName;
						else
							m_nFiles[i] = "";
					}
				}

				// nFile still holds the last name read, so only that file decides whether the
				// selection counts as a directory.
				FileInfo fif = new FileInfo(nFile.ToString());
				if ((fif.Attributes & FileAttributes.Directory) == 0) {
					MENUITEMINFO mii = new MENUITEMINFO();
					// 48 is the struct's byte size when each of its twelve fields is four bytes
					// wide.
					mii.cbSize = 48;
					mii.fType = 0;
					mii.fMask = MIIM_STATE | MIIM_ID | MIIM_TYPE;

					if (Environment.OSVersion.Platform == PlatformID.Win32NT){
						mii.fState = MFS_ENABLED;
						mii.dwTypeData = thePenData.m_items[(int)PenData.ActionList.OpenWith].text;
						// effectiveOrder stores the offset from idCmdFirst, which is what
						// InvokeCommand later gets as the verb. Positions and offsets share one
						// counter, so separators use offsets too; for one file on NT the layout is
						// Open 0, separator 1, Actions 2, separator 3, Properties 4, separator 5,
						// Save 6, separator 7.
						thePenData.m_items[(int)PenData.ActionList.OpenWith].effectiveOrder = (uint)index;
						mii.wID = idCmdFirst+index;
                        ShellAPI.InsertMenuItem(hMenu, (uint)(index++), 1, ref mii);
					}

					mii.hSubMenu = CreateActionsSubMenu(idCmdFirst);
					mii.fState = MFS_ENABLED;
					if (mii.hSubMenu != 0)
					{
						mii.fMask = MIIM_ID | MIIM_TYPE | MIIM_SUBMENU;
						mii.dwTypeData = thePenData.m_items[(int)PenData.ActionList.ActionHelper].text;
						InsertSeparator(hMenu, index++, idCmdFirst);
						thePenData.m_items[(int)PenData.ActionList.ActionHelper].effectiveOrder = (uint)index;
						mii.wID = idCmdFirst+index;
						ShellAPI.InsertMenuItem(hMenu, (uint)(index++), 1, ref mii);
					}
					if (fileCount == 1) {
						InsertSeparator(hMenu, index++, idCmdFirst);
						mii.fMask = MIIM_ID | MIIM_TYPE | MIIM_SUBMENU;
						mii.dwTypeData = thePenData.m_items[(int)PenData.ActionList.Properties].text;
						mii.hSubMenu = CreateEmbeddedTagsSubMenu(idCmdFirst, nFile.ToString());
						thePenData.m_items[(int)PenData.ActionList.Properties].effectiveOrder = (uint)index;
						mii.wID = idCmdFirst+index;
						ShellAPI.InsertMenuItem(hMenu, (uint)(index++), 1, ref mii);
					}
					else{
						// With several files there is no properties submenu, so the id count is
						// set past the first properties offset.
						m_embeddedTagsIndex = EmbeddedTagsFirstId + 1;
					}
					InsertSeparator(hMenu, index++, idCmdFirst);
					mii.fMask = MIIM_STATE | MIIM_ID | MIIM_TYPE;
					if (fileCount > 1) {
						mii.fState = MFS_ENABLED;
						mii.dwTypeData = thePenData.m_items[(int)PenData.ActionList.Merge].text;
						thePenData.m_items[(int)PenData.ActionList.Merge].effectiveOrder = (uint)index;
						mii.wID = idCmdFirst+index;
						ShellAPI.InsertMenuItem(hMenu, (uint)(index++), 1, ref mii);
					}
					if (fileCount == 1) {
						mii.fState = MFS_ENABLED;
						mii.dwTypeData = thePenData.m_items[(int)PenData.ActionList.Save].text;
						thePenData.m_items[(int)PenData.ActionList.Save].effectiveOrder = (uint)index;
						mii.wID = idCmdFirst+index;
						ShellAPI.InsertMenuItem(hMenu, (uint)(index++), 1, ref mii);
					}
					// The last separator does not advance index.
					InsertSeparator(hMenu, index, idCmdFirst);
				}
			}
			// Warns when the ids used would overrun the range the shell granted.
			if (m_embeddedTagsIndex > (idCmdLast-idCmdFirst)) 
				MessageBox.Show("Error : No enough position to place all menuItems", "MyPendocuments QueryContexMenu");
			return m_embeddedTagsIndex;
		}

		private void InsertSeparator(uint hMenu, int id, int idCmdFirst) {
			MENUITEMINFO mii = new MENUITEMINFO();
			mii.cbSize = 48;
			mii.wID = idCmdFirst+id;
			mii.fMask = MIIM_STATE | MIIM_ID | MIIM_TYPE;
			mii.fType = MFT_SEPARATOR;
			mii.fState = MFS_ENABLED;
			// The third argument 1 makes the second argument a menu position rather than a command
			// id.
			ShellAPI.InsertMenuItem(hMenu, (uint)id, 1, ref mii);
		}



		private int CreateEmbeddedTagsSubMenu(int idCmdFirst, string filename) {
			int item = ShellAPI.CreatePopupMenu();
			// Ids start at EmbeddedTagsFirstId, so they sit above the action ids (16 to 31).
			int id = EmbeddedTagsFirstId;

			//add in the PopupMenu
			MENUITEMINFO mii = new MENUITEMINFO();
			mii.cbSize = 48;
			mii.fMask = MIIM_STATE | MIIM_ID | MIIM_TYPE;
			mii.fType = 0;
		    mii.fState = MFS_ENABLED;	

			// Opening the document here lets a file that fails to load throw before the submenu is
			// filled.
			Calbelia.Pen.Document.LDocument thedoc = new Calbelia.Pen.Document.LDocument(filename);

			mii.dwTypeData = thePenData.m_embeddedTagsItems[(int)PenData.EmbeddedTagsList.Anchor].text;
			// The Anchor entry always takes offset 32, which InvokeCommand checks to launch
			// Properties.exe.
			thePenData.m_embeddedTagsItems[(int)PenData.EmbeddedTagsList.Anchor].effectiveOrder = (uint)id;
			mii.wID = idCmdFirst+id;
		    ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);

			InsertSeparator((uint)item, id++, idCmdFirst);
			// Every line after the Anchor entry is grayed, so these detail lines only show text.
			mii.fState = MFS_GRAYED;

			InfoTip i = new InfoTip();
			string tmp = i.GetDetails(filename);
			// Newlines are unified to "\n" so that Split yields one menu line per detail line. An
			// empty result still gives one empty grayed item.
			tmp = tmp.Replace(Environment.NewLine, "\n");
			string[] str = tmp.Split('\n');

			foreach (string s in str){
				mii.dwTypeData = s;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
    
			// For example, Anchor at 32, a separator at 33 and five detail lines at 34 to 38 leave
			// id at 39.
			m_embeddedTagsIndex = id;
			return item;
		}




		private int CreateActionsSubMenu(int idCmdFirst){
			int item = ShellAPI.CreatePopupMenu();
			int id = ActionsFirstId;

			//add in the PopupMenu
			MENUITEMINFO mii = new MENUITEMINFO();
			mii.cbSize = 48;
			mii.fMask = MIIM_STATE | MIIM_ID | MIIM_TYPE;
			mii.fType = 0;
			mii.fState = MFS_ENABLED;	
			
			// Each optional action appears only when the rule manager reports it available, and
			// takes the next free offset, so an entry's offset shifts with what is installed.
			if (RManager.LRuleManager.IsEmailAvailable == true) {
				mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Email].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Email].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
			if (RManager.LRuleManager.IsCalendarAvailable == true) {
				mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Calendar].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Calendar].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
			if (RManager.LRuleManager.IsWordAvailable == true) {
				mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Word].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Word].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
			if (RManager.LRuleManager.IsPostItAvailable == true) {
				mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Postit].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Postit].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
			if (RManager.LRuleManager.IsToDoAvailable == true) {
				mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Document].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Document].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
				ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);
			}
			// The clipboard entry is added unconditionally, so id always ends above
			// ActionsFirstId.
			mii.dwTypeData = thePenData.m_actionsItems[(int)PenData.ActionsList.Clipboard].text;
				thePenData.m_actionsItems[(int)PenData.ActionsList.Clipboard].effectiveOrder = (uint)id;
				mii.wID = idCmdFirst+id;
			ShellAPI.InsertMenuItem((uint)(item), (uint)(id++), 1, ref mii);

			if (id > ActionsFirstId)
				return item;

			return 0;
		}


		public void InsertActionMenuItem(PenData.Item item, int hSubMenu, int id, MENUITEMINFO mii){
			mii.dwTypeData = item.text;
			// The array slot is the offset minus ActionsFirstId, so offset 16 maps to slot 0.
			// Unlike the builders above, wID here is the raw id without idCmdFirst.
			thePenData.m_actionsItems[id-ActionsFirstId].effectiveOrder = (uint)id;
			mii.wID = id;
			ShellAPI.InsertMenuItem((uint)(hSubMenu), (uint)(id), 1, ref mii);
		}


		int IContextMenu.GetCommandString(uint idCmd, uint uFlags, int pwReserved, ref IntPtr commandString, int cchMax) {
			// Unimplemented
			return unchecked((int)0x80004002);
		}


		void IContextMenu.InvokeCommand(IntPtr pici) {
			string nFiles = "";
			string app = "";
			string arg = "";
			RuleConst.ActionEnum action = RuleConst.ActionEnum.Save;
			try {
				foreach (string file in m_nFiles)
						nFiles += "\""+file+"\" ";
				nFiles = nFiles.Substring(0, nFiles.Length - 1);
				INVOKECOMMANDINFO ici = (INVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(INVOKECOMMANDINFO));
				// The verb is compared with the offsets recorded in effectiveOrder while the menu
				// was built.
				if (ici.verb < ActionsFirstId) {
					app = "ioReader.exe";
					// For the Open entry, app and arg give the command line "a.pen" /P; an
					// unmatched low offset clears arg and only the files are passed.
					arg = " /";
					if (thePenData.m_items[(int)PenData.ActionList.OpenWith].effectiveOrder == ici.verb) {
						arg += "P";}
					else if (thePenData.m_items[(int)PenData.ActionList.Merge].effectiveOrder == ici.verb) {
						arg += "M";}
					else if (thePenData.m_items[(int)PenData.ActionList.Save].effectiveOrder == ici.verb) {
						arg += "S";}
					else {
						arg = "";}
				}
				else if (ici.verb < EmbeddedTagsFirstId) {
					if (thePenData.m_actionsItems[(int)PenData.ActionsList.Email].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.SendMail;}
					else if (thePenData.m_actionsItems[(int)PenData.ActionsList.Calendar].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.Appointment;}
					else if (thePenData.m_actionsItems[(int)PenData.ActionsList.Document].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.Todo;}
					else if (thePenData.m_actionsItems[(int)PenData.ActionsList.Word].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.Word;}
					else if (thePenData.m_actionsItems[(int)PenData.ActionsList.Clipboard].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.SaveAsImage;}
					else if (thePenData.m_actionsItems[(int)PenData.ActionsList.Postit].effectiveOrder == ici.verb) {
						action = RuleConst.ActionEnum.PostIt;}
				}
				else if (thePenData.m_embeddedTagsItems[(int)PenData.EmbeddedTagsList.Anchor].effectiveOrder == ici.verb) {
					app = "Properties.exe";
				}
				else {
					app = "ioReader.exe";
				}

				if (app != ""){
					AppHelper.LaunchApp(app, nFiles + arg);}
				else
					ActionHelper.DoAction(action, m_nFiles);

			}catch(Exception e){
				MessageBox.Show("Error : " + e.ToString(), "Error in MyPenDocuments Menu handler");}
		}
		#endregion IContextMenu
		
		#region IShellExtInit members
		int IShellExtInit.Initialize(IntPtr pidlFolder, System.IntPtr lpdobj, uint hKeyProgID){
			try{
				m_dataObject = null;
				
				if (lpdobj != IntPtr.Zero) {
					m_dataObject = (IDataObject)Marshal.GetObjectForIUnknown(lpdobj);

					FORMATETC fmt = new FORMATETC();
					// Asks for the selection as a file-drop list in global memory, the form
					// DragQueryFile reads.
					fmt.cfFormat = CLIPFORMAT.CF_HDROP;
					fmt.ptd = 0;
					fmt.dwAspect = DVASPECT.DVASPECT_CONTENT;
					fmt.lindex = -1;
					fmt.tymed = TYMED.TYMED_HGLOBAL; 

					STGMEDIUM medium = new STGMEDIUM();
					m_dataObject.GetData (ref fmt, ref medium);

					m_hDrop = medium.hGlobal;
				}
			}catch(Exception e){
				MessageBox.Show("Error : " + e.ToString(), "Error in MyPenDocuments Menu handler");
				// Returns S_FALSE (1) after a failure and S_OK (0) otherwise.
				return 1;}
			return 0;
		}
		#endregion IShellExtInit members

		#region RegAndUnreg
		[ComRegisterFunction]
		private static void RegisterServer(string registryKey){
			try{
				ShellAPI.ApproveShellExt(guid, "Penfile ContextMenu");

				// register
				RegistryKey key = Registry.ClassesRoot;
				// The default value of the ContextMenuHandlers key is set to the handler name, and
				// the PenMenu subkey holds this class's GUID.
				key = key.CreateSubKey("PenFile\\shellex\\ContextMenuHandlers");
				key.SetValue("", "PenMenu");
				RegistryKey key2 = key.CreateSubKey("PenMenu");
				key2.SetValue("", guid);
				key2.Close();
				key.Close();
				

                key = Microsoft.Win32.Registry.ClassesRoot;
                key2 = key.CreateSubKey("PenFile\\shell\\Open");
                PenData p = new PenData(new ActionHelper());
                // The Open verb's label is the text of the first item in PenData's list.
                key2.SetValue("", p.m_items[0].text);
                key2.Close();
                key.Close();

                key = Microsoft.Win32.Registry.ClassesRoot;
                key2 = key.CreateSubKey("PenFile\\shell\\Open\\Command");
                // The Open command runs ioReader.exe at the path AppHelper resolves for it.
                key2.SetValue("", Calbelia.Pen.Utils.AppHelper.ShellAppPath("ioReader.exe"));
                key2.Close();
			}catch(Exception e){
				MessageBox.Show(e.ToString());};}

		[ComUnregisterFunction]
		private static void UnregisterServer(string registryKey){
			ShellAPI.RemoveShellExtApprovale(guid);
			// The false argument makes the delete succeed quietly when the key is already gone.
			Registry.ClassesRoot.DeleteSubKey("PenFile\\shellex\\ContextMenuHandlers\\PenMenu", false);
		}
		#endregion RegAndUnreg
	}
}
