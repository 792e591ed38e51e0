/*
 * A device shown as a list of buttons.
 */
namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device whose controls are a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice
	{
		/// <summary>The look of the buttons, as the UI names it.</summary>
		public string coverType { get; set; } = string.Empty;
	}
}
