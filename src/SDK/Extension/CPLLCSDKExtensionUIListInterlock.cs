/*
 * A mutually exclusive list of UI buttons: pressing one selects it and clears the others, and a
 * mode from the device selects the button of that name.
 */
namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// Virtual subclass extension: an interlocked list of UI buttons.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int maxCount, string item, int number)
			: base(owner, coverType, maxCount, item, number)
		{
		}

		/// <summary>
		/// The name of the selected button, or empty when none is.
		/// </summary>
		public string Current
		{
			get
			{
				int index = states.IndexOf(true);
				return index < 0 ? string.Empty : names[index];
			}
		}

		/// <summary>
		/// Selects the button at index and clears the others.
		/// </summary>
		public override void press(int index)
		{
			if (index < 0 || index >= states.Count)
			{
				return;
			}
			for (int i = 0; i < states.Count; i++)
			{
				states[i] = i == index;
			}
		}

		/// <summary>
		/// Selects the button named mode, ignoring case; any other mode clears them all.
		/// </summary>
		public void setMode(string mode)
		{
			for (int i = 0; i < states.Count; i++)
			{
				states[i] = string.Equals(names[i], mode, System.StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
