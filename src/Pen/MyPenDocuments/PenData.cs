/*
 * Holds the context menu's texts in three arrays, each with as many entries as its matching enum
 * has members and in the same order. The top-level and properties texts come from the
 * shell-extension string package; the action texts come from the ActionHelper passed in.
 */
using Calbelia.Pen.Utils;

namespace Calbelia.Pen.MyPenDocuments
{
	/// <summary>The context menu's items: their texts, and the command offset that each was given.</summary>
	public class PenData
	{
		public class Item
		{
			public string text;
			/// <summary>
			/// Starts at 0; the constructor does not set it.
			/// </summary>
			public uint effectiveOrder;

			public Item(string text)
			{
				this.text = text;
			}
		}

		public enum ActionList { OpenWith, ActionHelper, Properties, Merge, Save }
		public enum ActionsList { Email, Calendar, Word, Postit, Document, Clipboard }
		public enum EmbeddedTagsList { Anchor }

		public Item[] m_items;
		public Item[] m_actionsItems;
		public Item[] m_embeddedTagsItems;

		public PenData(ActionHelper actions)
		{
			m_items = new Item[] { Text("MenuOpen"), Text("MenuActions"), Text("MenuProperties"), Text("MenuMerge"), Text("MenuSave") };
			m_actionsItems = new Item[] { new Item(actions.SendMail), new Item(actions.Appointment), new Item(actions.Word),
				new Item(actions.PostIt), new Item(actions.ToDo), new Item(actions.SaveAsImage) };
			m_embeddedTagsItems = new Item[] { Text("MenuEditProperties") };
		}

		private static Item Text(string key)
		{
			return new Item(LResManager.GetString(UIPackage.PackageShellExt, key));
		}
	}
}
