/*
 * Drives the extensions through ExplorerHost's Program as Explorer would, using copies of two
 * sample documents in a new temporary folder. The tests check menus, launched programs, tips,
 * columns, web-view members and registration. They share static state: the folder, the registry
 * settings that Setup writes before each test, ShellAPI's static menu tables, and a launch log
 * named in STUB_LAUNCH_LOG. Launches returns only the log lines added during one call. Parallel
 * runs are off because the registry and these static tables are shared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Calbelia.Pen.MyPenDocuments;
using Calbelia.ShellExt;
using ExplorerHost;
using Xunit;
using IObjectSafety = Calbelia.Windows.Security.IObjectSafety;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyPenDocuments.Tests
{
	/// <summary>What a run has: the settings that setup leaves, a folder of documents and the stand-ins' log.</summary>
	public abstract class Run
	{
		/// <summary>
		/// The GUID gives each test process its own folder, and as static fields of the base class,
		/// these paths are shared by every test class.
		/// </summary>
		protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "pen-tests " + Guid.NewGuid().ToString("N"));
		protected static readonly string Log = Path.Combine(Folder, "launched.log");
		protected static readonly string Budget = Path.Combine(Folder, "Budget.pen");
		protected static readonly string Shopping = Path.Combine(Folder, "Shopping list.pen");

		/// <summary>
		/// Runs once, before the first test, so the samples are copied once; File.Copy cannot find
		/// existing targets because the folder is new.
		/// </summary>
		static Run()
		{
			Directory.CreateDirectory(Folder);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "Budget.pen"), Budget);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "Shopping list.pen"), Shopping);
			// Processes started from this one inherit the variable, which tells them which log
			// file to write their command lines to.
			Environment.SetEnvironmentVariable("STUB_LAUNCH_LOG", Log);
		}

		protected Run()
		{
			Program.Setup("Email", "Calendar", "ToDo");
		}

		/// <summary>The lines that the programs started by the call logged.</summary>
		protected static string[] Launches(Action call)
		{
			// If the log has 3 lines before the call and 4 after, Skip(3) returns only the 4th; a
			// log that never appears gives an empty result.
			int known = File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;
			call();
			return File.Exists(Log) ? File.ReadAllLines(Log).Skip(known).ToArray() : new string[0];
		}

		protected static string Write(string name, string xml)
		{
			// WriteAllText overwrites, so tests that reuse a name such as notes.txt each get their
			// own content.
			string file = Path.Combine(Folder, name);
			File.WriteAllText(file, xml);
			return file;
		}
	}

	public class ContextMenuTests : Run
	{
		private static ShellAPI.MenuItem[] All(int menu)
		{
			// Depth-first: each item comes before its submenu's items, at every level.
			return ShellAPI.GetMenuItems(menu).SelectMany(i => new[] { i }.Concat(i.SubMenu == 0 ? new ShellAPI.MenuItem[0] : All(i.SubMenu))).ToArray();
		}

		private static int Id(string text, params string[] files)
		{
			// Single throws unless exactly one item has that text; the id then serves for the
			// separate menu that Invoke opens for the same files.
			return All(Program.OpenMenu(files).Handle).Single(i => i.Text == text).Id;
		}

		[Fact]
		public void MenuOfOneDocument()
		{
			ShellAPI.MenuItem[] items = ShellAPI.GetMenuItems(Program.OpenMenu(new[] { Budget }).Handle);

			// Top-level items alternate with separators, which have null text; with one document,
			// Merge is left out and Save is present.
			Assert.Equal(new[] { "Open", null, "Actions", null, "Properties", null, "Save", null }, items.Select(i => i.Text));
			// Word and sticky-note actions are missing because the constructor's Setup turned
			// those services off; Save as image remains.
			Assert.Equal(new[] { "Send by e-mail", "Create an appointment", "Create a to-do", "Save as image" },
				ShellAPI.GetMenuItems(items[2].SubMenu).Select(i => i.Text));
			ShellAPI.MenuItem[] properties = ShellAPI.GetMenuItems(items[4].SubMenu);
			Assert.Equal("Edit properties...", properties[0].Text);
			Assert.True(properties[1].Separator);
			Assert.Contains(properties, i => i.Grayed && i.Text == "Subject: Budget");
			Assert.Contains(properties, i => i.Grayed && i.Text == "Pen: PEN-0042");
		}

		[Fact]
		public void MenuOfTwoDocuments()
		{
			// This replaces the services for this test only; the next test's constructor restores
			// the usual three.
			Program.Setup("Word", "PostIt");
			ShellAPI.MenuItem[] items = ShellAPI.GetMenuItems(Program.OpenMenu(new[] { Budget, Shopping }).Handle);

			// With two documents, Properties and Save drop out and Merge appears.
			Assert.Equal(new[] { "Open", null, "Actions", null, "Merge", null }, items.Select(i => i.Text));
			Assert.Equal(new[] { "Create a Word document", "Create a sticky note", "Save as image" }, ShellAPI.GetMenuItems(items[2].SubMenu).Select(i => i.Text));
		}

		[Theory]
		[InlineData("Open", "ioReader.exe [{0}] [/P]")]
		[InlineData("Save", "ioReader.exe [{0}] [/S]")]
		[InlineData("Edit properties...", "Properties.exe [{0}]")]
		[InlineData("Create an appointment", "ProAction.exe [0] [2] [{0}]")]
		[InlineData("Save as image", "ProAction.exe [0] [6] [{0}]")]
		[InlineData("Pen: PEN-0042", "ioReader.exe [{0}]")]
		public void CommandStartsItsProgram(string text, string started)
		{
			// Expected lines show the program, then each argument in brackets: in "ProAction.exe
			// [0] [2]", 0 is FromContextMenu and 2 is ActionEnum.Appointment; 6 is SaveAsImage.
			int id = Id(text, Budget);

			Assert.Equal(new[] { string.Format(started, Budget) }, Launches(() => Program.Invoke(id, new[] { Budget })));
		}

		[Fact]
		public void MergeStartsTheReaderWithBothDocuments()
		{
			int id = Id("Merge", Budget, Shopping);

			// Both paths follow in selection order, then the /M switch.
			Assert.Equal(new[] { "ioReader.exe [" + Budget + "] [" + Shopping + "] [/M]" },
				Launches(() => Program.Invoke(id, new[] { Budget, Shopping })));
		}
	}

	public class InfoTipAndColumnTests : Run
	{
		[Fact]
		public void InfoTipShowsTheDocumentsLinesWithTheirLabels()
		{
			// Dates are formatted with the current culture ("d", "t", "G"), like the tip itself,
			// so the expected text follows the machine's settings; the size line is the centimetre
			// form, which assumes a metric current region.
			string expected = string.Join(Environment.NewLine, "Status: Draft", "To: anne@example.com", "Subject: Budget", "Activity: E-mail",
				"Due date: " + new DateTime(2026, 12, 20).ToString("d"), "Date: " + new DateTime(2026, 12, 21).ToString("d"),
				"Start: " + new DateTime(2026, 12, 21, 9, 0, 0).ToString("t"), "End: " + new DateTime(2026, 12, 21, 10, 30, 0).ToString("t"),
				"Reminder: On", "Pen: PEN-0042", "Last action: Send by e-mail",
				"Modified: " + new DateTime(2026, 12, 2, 11, 0, 0).ToString("G"), "Last synchronised: " + new DateTime(2026, 12, 3, 12, 0, 0).ToString("G"),
				"Size: " + string.Format("{0:0.#} x {1:0.#} cm", 21, 29.7));

			Assert.Equal(expected, Program.InfoTip(Budget));
		}

		[Fact]
		public async Task ColumnListThenValuesOfAPenFileAndNoneOfAnother()
		{
			// A file that is not a pen document and a .pen file that is not XML; both should give
			// S_FALSE in every column.
			string other = Write("notes.txt", "not a pen document");
			string broken = Write("broken.pen", "not XML");
			// Running on a pool thread lets a blocking handler be timed out: if the 60-second
			// delay finishes first, Assert.Same fails instead of the run hanging.
			Task<string[]> values = Task.Run(() => Program.Columns(new[] { Budget, other, broken }).ToArray());
			// A column handler that waits on a message box holds the shell's thread.
			Assert.Same(values, await Task.WhenAny(values, Task.Delay(TimeSpan.FromSeconds(60))));

			// Columns are listed with pids 0 to 5 in order, and Created uses DateTime's default
			// ToString.
			Assert.Equal(new[] { "column 0: Status (Whether the pen document is done or a draft)",
				"column 1: Last action (The last action done with the pen document)", "column 2: To (Whom the pen document is for)",
				"column 3: Subject (The subject of the pen document)", "column 4: Activity (What the pen document is meant for)",
				"column 5: Created (When the pen document was created)",
				"Budget.pen", "    Status: Draft", "    Last action: Send by e-mail", "    To: anne@example.com", "    Subject: Budget",
				"    Activity: E-mail", "    Created: " + new DateTime(2026, 12, 1, 10, 0, 0),
				"notes.txt", "    Status: S_FALSE", "    Last action: S_FALSE", "    To: S_FALSE", "    Subject: S_FALSE",
				"    Activity: S_FALSE", "    Created: S_FALSE",
				"broken.pen", "    Status: S_FALSE", "    Last action: S_FALSE", "    To: S_FALSE", "    Subject: S_FALSE",
				"    Activity: S_FALSE", "    Created: S_FALSE" }, await values);
		}
	}

	public class WebViewTests : Run
	{
		[Fact]
		public void DetailsShowsAPenFileAndAnImageButNotText()
		{
			string image = Path.Combine(Folder, "photo.jpg");
			using (Bitmap photo = new Bitmap(40, 30))
				photo.Save(image, ImageFormat.Jpeg);
			using (Details details = new Details())
			{
				// True for a pen document and a readable image, false for plain text and for a
				// corrupt JPEG.
				Assert.True(details.ShowDetailsView(Budget));
				Assert.True(details.ShowDetailsView(image));
				Assert.False(details.ShowDetailsView(Write("notes.txt", "text")));
				string broken = Write("broken.jpg", "not an image");
				Assert.False(details.ShowDetailsView(broken));
				// Opening with FileShare.None throws if the view still holds the corrupt file
				// open, so this checks that it was released.
				using (new FileStream(broken, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
			}
		}

		[Fact]
		public void ScriptedObjectsClaimNoSafetyAndRefuseToBeMarkedSafe()
		{
			// IDispatch's IID, for the scripted interface.
			Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
			foreach (object created in new object[] { new Activity(), new Details(), new InfoTip() })
			{
				IObjectSafety safety = (IObjectSafety)Marshal.GetObjectForIUnknown(Marshal.GetIUnknownForObject(created));
				// Both start at 3 so that the call must visibly overwrite them with 0.
				uint supported = 3, enabled = 3;
				Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref dispatch, ref supported, ref enabled));
				Assert.Equal(new uint[] { 0, 0 }, new[] { supported, enabled });
				// Turning option 1 on is refused with E_FAIL, while the same mask with every
				// option off returns S_OK.
				Assert.Equal(unchecked((int)0x80004005), safety.SetInterfaceSafetyOptions(ref dispatch, 1, 1));
				Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref dispatch, 1, 0));
			}
		}

		[Fact]
		public void ActionOnTheSelectedItemsStartsProAction()
		{
			// FolderItems hands both paths in: mode 0, then action 1 (SendMail), then the paths in
			// order.
			Assert.Equal(new[] { "ProAction.exe [0] [1] [" + Budget + "] [" + Shopping + "]" },
				Launches(() => Program.WebView("CreateEMail", new[] { Budget, Shopping })));
		}

		[Fact]
		public void LaunchersStartTheSuitesPrograms()
		{
			// Launchers without arguments log just the program; LaunchSearch passes its string
			// argument on.
			Assert.Equal(new[] { "LAPCP.exe" }, Launches(() => Program.WebView("LaunchSettings", new string[0])));
			Assert.Equal(new[] { "Download.exe" }, Launches(() => Program.WebView("LaunchDownload", new string[0])));
			Assert.Equal(new[] { "Finder.exe [budget]" }, Launches(() => Program.WebView("LaunchSearch", new[] { "budget" })));
		}

		[Fact]
		public void CheckWebViewGivesSubFoldersTheRootsDesktopIni()
		{
			string root = Path.Combine(Folder, "root");
			Directory.CreateDirectory(Path.Combine(root, "a", "b"));
			Directory.CreateDirectory(Path.Combine(root, "c"));
			File.WriteAllText(Path.Combine(root, "c", "desktop.ini"), "own");

			// The root has no desktop.ini yet, so nothing is copied.
			Program.WebView("CheckWebView", new[] { root });
			Assert.False(File.Exists(Path.Combine(root, "a", "desktop.ini")));

			// Once the root has one, every folder below it that lacks one, nested ones included,
			// gets a copy, and c keeps its own.
			File.WriteAllText(Path.Combine(root, "desktop.ini"), "[.ShellClassInfo]");
			Program.WebView("CheckWebView", new[] { root });
			Assert.Equal("[.ShellClassInfo]", File.ReadAllText(Path.Combine(root, "a", "desktop.ini")));
			Assert.Equal("[.ShellClassInfo]", File.ReadAllText(Path.Combine(root, "a", "b", "desktop.ini")));
			Assert.Equal("own", File.ReadAllText(Path.Combine(root, "c", "desktop.ini")));
		}

		[Fact]
		public void GetDetailsGivesShortHtml()
		{
			// GetDetails returns a single string of paragraph-tagged lines: the creation time,
			// then the size.
			Assert.Equal(new[] { "<p>Created: " + new DateTime(2026, 12, 1, 10, 0, 0).ToString("G") + "<p>Size: " + string.Format("{0:0.#} x {1:0.#} cm", 21, 29.7) },
				Program.WebView("GetDetails", new[] { Budget }));
		}
	}

	public class RegistrationTests : Run
	{
		private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";
		/// <summary>
		/// The five class IDs expected under the Approved key after registering.
		/// </summary>
		private static readonly string[] Classes = { "{D0D48191-63ED-428f-B0E5-F6DEDDD8B263}", "{BCE7ED9F-8585-48d1-88FA-0502943CE563}",
			"{590F6931-DEC5-48eb-9D12-DC367ACD0C16}", "{2AE106E7-922E-41d0-93DA-7A8CD79A44E8}", "{CA3DFD5A-A2FE-4435-8FE6-E02132EA4762}" };
		private const string ColumnKey = @"Folder\shellex\ColumnHandlers\{590F6931-DEC5-48eb-9D12-DC367ACD0C16}";

		/// <summary>
		/// Returns null when either the key or the value is missing.
		/// </summary>
		private static object Value(RegistryKey root, string key, string name)
		{
			using (RegistryKey opened = root.OpenSubKey(key))
				return opened == null ? null : opened.GetValue(name);
		}

		[Fact]
		public void RegisterWritesAndUnregisterRemovesTheKeys()
		{
			// Calls each class's register function through reflection, as regasm does.
			Program.Register(true);
			Assert.All(Classes, guid => Assert.NotNull(Value(Registry.LocalMachine, Approved, guid)));
			Assert.Equal(Classes[0], Value(Registry.ClassesRoot, @"PenFile\shellex\ContextMenuHandlers\PenMenu", ""));
			Assert.Equal("Open", Value(Registry.ClassesRoot, @"PenFile\shell\Open", ""));
			// The Open command is built from the InstallPath that Setup wrote, quoted, followed by
			// "%1".
			Assert.Equal("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs", "ioReader.exe") + "\" \"%1\"",
				Value(Registry.ClassesRoot, @"PenFile\shell\Open\Command", ""));
			// The info-tip class is registered under IQueryInfo's IID.
			Assert.Equal(Classes[1], Value(Registry.ClassesRoot, @"PenFile\shellex\{00021500-0000-0000-c000-000000000046}", ""));
			Assert.Equal("PenFile columns", Value(Registry.ClassesRoot, ColumnKey, ""));

			// After unregistering, the approvals are gone and the column handler's key is deleted.
			Program.Register(false);
			Assert.All(Classes, guid => Assert.Null(Value(Registry.LocalMachine, Approved, guid)));
			Assert.Null(Registry.ClassesRoot.OpenSubKey(ColumnKey));
		}
	}
}
