namespace Calbelia.Pen.Utils
{
	public class RuleConst
	{
		/// <summary>What is done with a pen document; ProAction.exe takes its number.</summary>
		public enum ActionEnum
		{
			Save,
			SendMail,
			Appointment,
			Word,
			PostIt,
			Todo,
			SaveAsImage,
		}

		/// <summary>What a pen document is meant for, as its embedded tags say.</summary>
		public enum ActivityEnum
		{
			None,
			Default,
			Mail,
			Note,
			Todo,
			Appointment,
			PostIt,
		}

		public enum ProcessActionMode
		{
			FromContextMenu,
		}
	}
}
