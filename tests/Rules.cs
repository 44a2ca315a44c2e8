/*
 * Tests document reading, Explorer column data and launching through Calbelia.Pen types, using
 * file and launch helpers inherited from Run. The first test parses a nearly empty document and
 * checks each default value. The second reads one column, rewrites the file with a later write
 * time and expects the new value. The third checks that an awkward file name reaches the launched
 * command intact.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Calbelia.Pen.Document;
using Calbelia.Pen.MyPenDocuments;
using Calbelia.Pen.Utils;
using Calbelia.ShellExt;
using ExplorerHost;
using Xunit;

namespace MyPenDocuments.Tests
{
	public class RuleTests : Run
	{
		[Fact]
		public void AbsentAttributesAreTheirDefaults()
		{
			string file = Write("empty.pen", "<PenDocument><History/></PenDocument>");
			LDocument doc = new LDocument(file);

			Assert.Equal(RuleConst.ActivityEnum.None, doc.EditableEmbeddedTags.Activity);
			Assert.False(doc.EditableEmbeddedTags.Done);
			Assert.Equal("", doc.EditableEmbeddedTags.To);
			Assert.Equal(DateTime.MinValue, doc.EditableEmbeddedTags.CalendarDate);
			Assert.Equal(DateTime.MinValue, doc.History.Created);
			Assert.Empty(doc.History.Actions);
			Assert.Equal("", doc.Paper.PenId);
			Assert.Empty(doc.Paper.GetAreas("drawing"));
			DateTime created, modified, synchronized;
			RuleConst.ActionEnum last;
			// When History has no actions, the last action still comes back as Save.
			LDocument.GetHistory(file, out created, out modified, out synchronized, out last);
			Assert.Equal(RuleConst.ActionEnum.Save, last);
		}

		[Fact]
		public void ColumnsReadADocumentAgainWhenItChangesOnDisk()
		{
			IColumnProvider provider = new Column();
			provider.Initialize(IntPtr.Zero);
			SHCOLUMNINFO subject;
			// Column 3 must report an ANSI string type before its value is compared as text.
			provider.GetColumnInfo(3, out subject);
			Assert.Equal((ushort)VarEnum.VT_LPSTR, subject.vt);
			string file = Write("changing.pen", "<PenDocument><EmbeddedTags Subject=\"First\"/></PenDocument>");
			File.SetLastWriteTime(file, new DateTime(2026, 1, 1));
			Assert.Equal("First", Program.ItemData(provider, subject, file));

			Write("changing.pen", "<PenDocument><EmbeddedTags Subject=\"Second\"/></PenDocument>");
			// The write time moves one day later, so the second read must return the new subject
			// rather than the first result.
			File.SetLastWriteTime(file, new DateTime(2026, 1, 2));
			Assert.Equal("Second", Program.ItemData(provider, subject, file));
		}

		[Fact]
		public void FileNamesWithSpacesAndQuotesReachProActionWhole()
		{
			// The name holds spaces, quotes and a backslash, and the expected command keeps it
			// whole inside square brackets.
			string file = Path.Combine(Folder, "My \"best\" notes\\draft.pen");

			Assert.Equal(new[] { "ProAction.exe [0] [5] [" + file + "]" }, Launches(() => Program.WebView("CreateToDo", new[] { file })));
		}
	}
}
