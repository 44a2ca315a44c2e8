/*
 * Reads a pen document's XML into three parts, embedded tags, history and paper, each built from
 * the matching child of the root element. When a child is missing, the part is built from a new
 * empty element, so every value takes its default. Date, Flag, Named and Millimetres turn
 * attribute text into values and give DateTime.MinValue, false, the enum's default or 0 for empty
 * text. Each static Get method loads and parses the whole file again before copying out fields. A
 * missing file, malformed XML, or a non-empty attribute that does not parse makes the call throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using Calbelia.Pen.Utils;

namespace Calbelia.Pen.Document
{
	/// <summary>
	/// A pen document (.pen): XML holding its embedded tags, its history and its paper, whose areas hold
	/// the pen's strokes. Sizes and points are in millimetres; an absent attribute is its default.
	/// </summary>
	public class LDocument
	{
		public LEmbeddedTags EditableEmbeddedTags;
		public LHistory History;
		public LPaper Paper;

		public LDocument(string file)
		{
			XmlDocument xml = new XmlDocument();
			xml.Load(file);
			EditableEmbeddedTags = new LEmbeddedTags(Part(xml, "EmbeddedTags"));
			History = new LHistory(Part(xml, "History"));
			Paper = new LPaper(Part(xml, "Paper"));
		}

		private static XmlElement Part(XmlDocument xml, string name)
		{
			// The new element is never appended to the document; it only supplies an empty set of
			// attributes, so a file without History yields Created = DateTime.MinValue and no
			// actions.
			return xml.DocumentElement[name] ?? xml.CreateElement(name);
		}

		public static void GetHistory(string file, out DateTime created, out DateTime lastModified, out DateTime lastSynchronized,
			out RuleConst.ActionEnum lastAction)
		{
			LHistory history = new LDocument(file).History;
			created = history.Created;
			lastModified = history.LastModified;
			lastSynchronized = history.LastSynchronized;
			// Actions keep document order, so the last Action element decides; with none at all
			// the result is Save, the enum's first member.
			lastAction = history.Actions.Count == 0 ? RuleConst.ActionEnum.Save : history.Actions[history.Actions.Count - 1].Id;
		}

		public static void GetEditableEmbeddedTags(string file, out RuleConst.ActivityEnum activity, out bool done, out string subject,
			out bool forceSubject, out string to, out DateTime created, out DateTime lastModified, out DateTime lastSynchronized)
		{
			LDocument doc = new LDocument(file);
			activity = doc.EditableEmbeddedTags.Activity;
			done = doc.EditableEmbeddedTags.Done;
			subject = doc.EditableEmbeddedTags.Subject;
			forceSubject = doc.EditableEmbeddedTags.ForceSubject;
			to = doc.EditableEmbeddedTags.To;
			created = doc.History.Created;
			lastModified = doc.History.LastModified;
			lastSynchronized = doc.History.LastSynchronized;
		}

		/// <summary>Draws the strokes of the drawing areas, scaled to fit the rectangle with their proportions kept.</summary>
		public static void GetPreview(string file, ref Graphics graphics, Rectangle rect)
		{
			LPaper paper = new LDocument(file).Paper;
			foreach (string name in paper.GetAreas("drawing"))
			{
				LArea area = paper.Areas.Area(name);
				// Both ratios are in pixels per millimetre, and the smaller one keeps the
				// proportions: a 210 x 297 rectangle and a 21 x 29.7 mm area give min(10, 10) =
				// 10, while a 300 x 297 rectangle gives min(14.3, 10) = 10.
				float scale = (float)Math.Min(rect.Width / area.Width, rect.Height / area.Height);
				foreach (PointF[] stroke in area.Strokes)
				{
					// DrawLines needs two points or more, so strokes with zero or one point are
					// skipped.
					if (stroke.Length < 2)
						continue;
					// Points are shifted only by the rectangle's corner, so a drawing narrower
					// than the rectangle sits at its left or top edge rather than centred.
					PointF[] points = Array.ConvertAll(stroke, p => new PointF(rect.X + p.X * scale, rect.Y + p.Y * scale));
					graphics.DrawLines(Pens.Black, points);
				}
			}
		}

		internal static DateTime Date(XmlElement e, string name)
		{
			string value = e.GetAttribute(name);
			// The invariant culture makes the stored text read the same on every machine; text
			// that is not a date throws FormatException.
			return value == "" ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		internal static bool Flag(XmlElement e, string name)
		{
			// An absent attribute is false; otherwise XmlConvert accepts "true", "false", "1" or
			// "0" and throws on anything else.
			return e.GetAttribute(name) != "" && XmlConvert.ToBoolean(e.GetAttribute(name));
		}

		internal static T Named<T>(XmlElement e, string name)
		{
			string value = e.GetAttribute(name);
			// Enum.Parse takes a member name (case-sensitive here) or its number as text, and
			// throws on an unknown name.
			return value == "" ? default(T) : (T)Enum.Parse(typeof(T), value);
		}

		internal static double Millimetres(string value)
		{
			// Invariant culture, so "29.7" reads with a dot whatever the machine's culture; empty
			// text is 0.
			return value == "" ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// The EmbeddedTags element's attributes; each absent one keeps its default (empty string,
	/// false, MinValue or the enum's first member).
	/// </summary>
	public class LEmbeddedTags
	{
		public RuleConst.ActivityEnum Activity;
		public bool Done;
		public string Subject;
		public bool ForceSubject;
		public string To;
		public DateTime ToDoDueDate;
		public DateTime CalendarDate;
		public DateTime CalendarStartTime;
		public DateTime CalendarEndTime;
		public bool Reminder;

		internal LEmbeddedTags(XmlElement e)
		{
			Activity = LDocument.Named<RuleConst.ActivityEnum>(e, "Activity");
			Done = LDocument.Flag(e, "Done");
			Subject = e.GetAttribute("Subject");
			ForceSubject = LDocument.Flag(e, "ForceSubject");
			To = e.GetAttribute("To");
			ToDoDueDate = LDocument.Date(e, "ToDoDueDate");
			CalendarDate = LDocument.Date(e, "CalendarDate");
			CalendarStartTime = LDocument.Date(e, "CalendarStartTime");
			CalendarEndTime = LDocument.Date(e, "CalendarEndTime");
			Reminder = LDocument.Flag(e, "Reminder");
		}
	}

	public class LAction
	{
		public RuleConst.ActionEnum Id;
	}

	public class LHistory
	{
		public List<LAction> Actions = new List<LAction>();
		public DateTime Created;
		public DateTime LastModified;
		public DateTime LastSynchronized;

		internal LHistory(XmlElement e)
		{
			Created = LDocument.Date(e, "Created");
			LastModified = LDocument.Date(e, "LastModified");
			LastSynchronized = LDocument.Date(e, "LastSynchronized");
			// GetElementsByTagName searches all descendants, not only direct children, so nested
			// Action elements are counted too.
			foreach (XmlElement action in e.GetElementsByTagName("Action"))
				Actions.Add(new LAction { Id = LDocument.Named<RuleConst.ActionEnum>(action, "Id") });
		}
	}

	public class LPaper
	{
		public string PenId;
		public LAreas Areas = new LAreas();

		internal LPaper(XmlElement e)
		{
			PenId = e.GetAttribute("PenId");
			// As with actions, Area elements anywhere below Paper are collected, in document
			// order.
			foreach (XmlElement area in e.GetElementsByTagName("Area"))
				Areas.Add(new LArea(area));
		}

		/// <summary>The names of the areas of that kind.</summary>
		public string[] GetAreas(string kind)
		{
			// Kind is compared exactly, including case; the names keep the areas' document order.
			return Areas.FindAll(a => a.Kind == kind).ConvertAll(a => a.Name).ToArray();
		}
	}

	public class LAreas : List<LArea>
	{
		public LArea Area(string name)
		{
			// List.Find returns null when no area has that name, and the first match when several
			// do.
			return Find(a => a.Name == name);
		}
	}

	public class LArea
	{
		public string Name;
		public string Kind;
		public double Width;
		public double Height;
		public List<PointF[]> Strokes = new List<PointF[]>();

		internal LArea(XmlElement e)
		{
			Name = e.GetAttribute("Name");
			Kind = e.GetAttribute("Kind");
			Width = LDocument.Millimetres(e.GetAttribute("Width"));
			Height = LDocument.Millimetres(e.GetAttribute("Height"));
			foreach (XmlElement stroke in e.GetElementsByTagName("Stroke"))
			{
				// Points are separated by spaces, and runs of spaces give no empty entries; an
				// empty Points attribute gives an empty stroke.
				string[] points = stroke.GetAttribute("Points").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				Strokes.Add(Array.ConvertAll(points, Point));
			}
		}

		// "x,y" in millimetres.
		private static PointF Point(string xy)
		{
			// A point without a comma throws at parts[1]; an empty half such as ",5" reads as 0.
			string[] parts = xy.Split(',');
			return new PointF((float)LDocument.Millimetres(parts[0]), (float)LDocument.Millimetres(parts[1]));
		}

		/// <summary>Width x height, in cm where the region is metric, else in inches.</summary>
		public string GetSizeUsingRegionalOptions()
		{
			// A 210 x 297 mm area shows as "21 x 29.7 cm" in a metric region, and as "8.27 x 11.69
			// in" elsewhere (210 / 25.4 = 8.267...).
			if (RegionInfo.CurrentRegion.IsMetric)
				return string.Format("{0:0.#} x {1:0.#} cm", Width / 10, Height / 10);
			return string.Format("{0:0.##} x {1:0.##} in", Width / 25.4, Height / 25.4);
		}
	}
}
