// Explorer's part, and regasm's, for the pen document extensions: one command a job. Explorer creates
// the extensions, hands them what Windows gives it (stubs/ShellAPI.cs) and calls their COM interfaces.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Calbelia.Pen.MyPenDocuments;
using Calbelia.Pen.RuleManager;
using Calbelia.Pen.Utils;
using Calbelia.ShellExt;
using IDataObject = Calbelia.ShellExt.IDataObject;
using Menu = Calbelia.Pen.MyPenDocuments.Menu;

namespace ExplorerHost
{
	public static class Program
	{
		public const int FirstId = 1;
		public const int LastId = 0x7FFF;
		public static readonly string[] Services = { "Email", "Calendar", "Word", "PostIt", "ToDo" };

		public static int Main(string[] args)
		{
			string[] rest = args.Skip(1).ToArray();
			IEnumerable<string> lines;
			switch (args.Length == 0 ? "" : args[0])
			{
				case "setup": lines = Setup(rest); break;
				case "register": lines = Register(true); break;
				case "unregister": lines = Register(false); break;
				case "menu": lines = PrintMenu(OpenMenu(rest).Handle, ""); break;
				case "invoke": Invoke(int.Parse(rest[0]), rest.Skip(1).ToArray()); lines = new string[0]; break;
				case "infotip": lines = new[] { InfoTip(rest[0]) }; break;
				case "columns": lines = Columns(rest); break;
				case "details": ShowDetails(rest[0]); lines = new string[0]; break;
				case "webview": lines = WebView(rest[0], rest.Skip(1).ToArray()); break;
				default:
					Console.WriteLine("usage: ExplorerHost.exe setup [SERVICE...] | register | unregister | menu FILE... | invoke ID FILE... | "
						+ "infotip FILE | columns FILE... | details FILE | webview MEMBER [ARG] [FILE...]");
					return 1;
			}
			foreach (string line in lines)
				Console.WriteLine(line);
			return 0;
		}

		/// <summary>What the installer and the settings panel leave: the suite's folder, and the user's services.</summary>
		public static List<string> Setup(params string[] available)
		{
			string programs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs");
			using (RegistryKey pen = Registry.LocalMachine.CreateSubKey(LRegManager.PenKey))
				pen.SetValue("InstallPath", programs);
			List<string> lines = new List<string> { "InstallPath = " + programs };
			using (RegistryKey services = Registry.CurrentUser.CreateSubKey(LRuleManager.ServicesKey))
				foreach (string service in Services)
				{
					if (available.Contains(service))
						services.SetValue(service, 1);
					else
						services.DeleteValue(service, false);
					lines.Add(service + (available.Contains(service) ? " = 1 (available)" : ": absent (not available)"));
				}
			return lines;
		}

		/// <summary>Calls each class's register or unregister function as regasm does; returns the entries written (+) or removed (-).</summary>
		public static IEnumerable<string> Register(bool register)
		{
			Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
			HashSet<string> before = Registered();
			ShellAPI.AsWindowsNT(() =>
			{
				foreach (Type type in typeof(Menu).Assembly.GetTypes())
					foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
						if (method.IsDefined(attribute, false))
							method.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\CLSID\{" + type.GUID + "}" });
			});
			HashSet<string> after = Registered();
			return after.Except(before).Select(e => "+ " + e).Concat(before.Except(after).Select(e => "- " + e)).OrderBy(e => e.Substring(2));
		}

		private static HashSet<string> Registered()
		{
			HashSet<string> entries = new HashSet<string>();
			Walk(Registry.ClassesRoot, entries);
			Walk(Registry.LocalMachine, entries);
			return entries;
		}

		private static void Walk(RegistryKey key, HashSet<string> entries)
		{
			entries.Add(key.Name);
			foreach (string value in key.GetValueNames())
				entries.Add(key.Name + " : " + (value == "" ? "(default)" : value) + " = " + key.GetValue(value));
			foreach (string name in key.GetSubKeyNames())
				using (RegistryKey sub = key.OpenSubKey(name))
					Walk(sub, entries);
		}

		/// <summary>The selection as Explorer hands it to a menu handler: a drop list in global memory.</summary>
		private class DropData : IDataObject
		{
			private readonly string[] files;

			public DropData(string[] files)
			{
				this.files = files;
			}

			public void GetData(ref FORMATETC format, ref STGMEDIUM medium)
			{
				medium.tymed = TYMED.TYMED_HGLOBAL;
				medium.hGlobal = ShellAPI.CreateDropList(files);
			}
		}

		/// <summary>The extension as Explorer holds it: through COM.</summary>
		private static object ThroughCom(object extension)
		{
			return Marshal.GetObjectForIUnknown(Marshal.GetIUnknownForObject(extension));
		}

		public class OpenedMenu
		{
			public IContextMenu Handler;
			public int Handle;
		}

		public static OpenedMenu OpenMenu(string[] files)
		{
			OpenedMenu menu = new OpenedMenu { Handler = (IContextMenu)ThroughCom(new Menu()), Handle = ShellAPI.CreatePopupMenu() };
			((IShellExtInit)menu.Handler).Initialize(IntPtr.Zero, Marshal.GetIUnknownForObject(new DropData(files.Select(Path.GetFullPath).ToArray())), 0);
			ShellAPI.AsWindowsNT(() => menu.Handler.QueryContextMenu((uint)menu.Handle, 0, FirstId, LastId, 0));
			return menu;
		}

		/// <summary>Each item: its id, its text, greyed or not; a submenu's items indented below it.</summary>
		public static IEnumerable<string> PrintMenu(int menu, string indent)
		{
			foreach (ShellAPI.MenuItem item in ShellAPI.GetMenuItems(menu))
			{
				yield return item.Separator ? indent + "----" : string.Format("{0}{1,3} {2}{3}", indent, item.Id, item.Text, item.Grayed ? " (greyed)" : "");
				if (item.SubMenu != 0)
					foreach (string line in PrintMenu(item.SubMenu, indent + "    "))
						yield return line;
			}
		}

		/// <summary>The command of that menu id, as Explorer passes it: its offset from the first id.</summary>
		public static void Invoke(int id, string[] files)
		{
			OpenedMenu menu = OpenMenu(files);
			IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(INVOKECOMMANDINFO)));
			Marshal.StructureToPtr(new INVOKECOMMANDINFO { cbSize = (uint)Marshal.SizeOf(typeof(INVOKECOMMANDINFO)), verb = (uint)(id - FirstId) }, info, false);
			menu.Handler.InvokeCommand(info);
			Marshal.FreeHGlobal(info);
			WaitForPrograms();
		}

		/// <summary>Waits for the programs that a call started, this process's children (Linux's /proc), to end.</summary>
		public static void WaitForPrograms()
		{
			string self = Process.GetCurrentProcess().Id.ToString();
			while (Directory.GetDirectories("/proc").Any(folder => char.IsDigit(Path.GetFileName(folder)[0]) && Child(Path.Combine(folder, "stat"), self)))
				Thread.Sleep(50);
		}

		// "pid (name) state ppid ...": running, not a zombie, with this process as its parent.
		private static bool Child(string stat, string self)
		{
			try
			{
				string text = File.ReadAllText(stat);
				string[] fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
				return fields[1] == self && fields[0] != "Z";
			}
			catch (IOException)
			{
				return false;
			}
		}

		public static string InfoTip(string file)
		{
			object tip = ThroughCom(new InfoTip());
			((UCOMIPersistFile)tip).Load(Path.GetFullPath(file), 0);
			IntPtr text = IntPtr.Zero;
			((IQueryInfo)tip).GetInfoTip(0, ref text);
			string result = Marshal.PtrToStringUni(text);
			Marshal.FreeCoTaskMem(text);
			return result;
		}

		/// <summary>The column list, then each file's value in each column, or S_FALSE.</summary>
		public static IEnumerable<string> Columns(string[] files)
		{
			IColumnProvider provider = (IColumnProvider)ThroughCom(new Column());
			provider.Initialize(IntPtr.Zero);
			List<SHCOLUMNINFO> columns = new List<SHCOLUMNINFO>();
			SHCOLUMNINFO column;
			while (provider.GetColumnInfo((uint)columns.Count, out column) == 0)
			{
				columns.Add(column);
				yield return string.Format("column {0}: {1} ({2})", column.scid.pid, column.wszTitle, column.wszDescription);
			}
			foreach (string file in files)
			{
				yield return Path.GetFileName(file);
				foreach (SHCOLUMNINFO info in columns)
					yield return "    " + info.wszTitle + ": " + ItemData(provider, info, Path.GetFullPath(file));
			}
		}

		public static string ItemData(IColumnProvider provider, SHCOLUMNINFO column, string file)
		{
			IntPtr id = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SHCOLUMNID)));
			IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SHCOLUMNDATA)));
			IntPtr value = Marshal.AllocHGlobal(32);
			Marshal.StructureToPtr(column.scid, id, false);
			Marshal.StructureToPtr(new SHCOLUMNDATA { pwszExt = Path.GetExtension(file), wszFile = file }, data, false);
			int result = provider.GetItemData(id, data, value);
			string text = result == 0 ? (string)Marshal.GetObjectForNativeVariant(value) : "S_FALSE";
			Marshal.FreeHGlobal(id);
			Marshal.FreeHGlobal(data);
			Marshal.FreeHGlobal(value);
			return text;
		}

		/// <summary>The web view's control showing the file, in a window, until it is closed.</summary>
		public static void ShowDetails(string file)
		{
			Details details = new Details();
			bool shown = details.ShowDetailsView(Path.GetFullPath(file));
			details.Visible = true;
			Form window = new Form { Text = Path.GetFileName(file), ClientSize = details.Size };
			window.Controls.Add(details);
			Console.WriteLine("shown: " + shown);
			Application.Run(window);
		}

		/// <summary>The shell's folder items as the web view's script hands them in: Count, Item(i), each item's Path.</summary>
		public class FolderItems
		{
			private readonly string[] paths;

			public FolderItems(string[] paths)
			{
				this.paths = paths.Select(Path.GetFullPath).ToArray();
			}

			public int Count { get { return paths.Length; } }

			public FolderItem Item(int index)
			{
				return new FolderItem { Path = paths[index] };
			}
		}

		public class FolderItem
		{
			public string Path { get; set; }
		}

		/// <summary>Calls the Activity member as the web view's script does: a string argument, or the selected items.</summary>
		public static IEnumerable<string> WebView(string member, string[] args)
		{
			Activity activity = (Activity)ThroughCom(new Activity());
			MethodInfo method = typeof(Activity).GetMethod(member);
			object result = null;
			ShellAPI.AsWindowsNT(() =>
			{
				if (method == null)
					result = typeof(Activity).GetProperty(member).GetValue(activity, null);
				else if (method.GetParameters().Length == 0)
					result = method.Invoke(activity, null);
				else if (method.GetParameters()[0].ParameterType == typeof(string))
					result = method.Invoke(activity, new object[] { args[0] });
				else
					result = method.Invoke(activity, new object[] { new FolderItems(args) });
			});
			WaitForPrograms();
			return result == null ? new string[0] : new[] { result.ToString() };
		}
	}
}
