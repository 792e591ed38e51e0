/*
 * Builds a mutually exclusive button list as an interlock extension list, forwards the current
 * selection and mode changes to it, and logs list creation and mode changes.
 */
using SOLNOTEC.BaseClass;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// Low-level SDK CPLLCSDKDevice mutually exclusive list to build ButtonLists or any other UI button loops
	///
	/// Whereas virtual subclass extensions are separated into the Extension namespace, devices are separated into this "Device" namespace
	/// </summary>
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		/// <summary>
		/// The item count defaults to 10.
		/// </summary>
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
		{
		}
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"CPLLCSDKDeviceListInterlock {Name}.newList uiItem {item} number {number}");
			return new CPLLCSDKExtensionUIListInterlock(ownerDevice, device.coverType, 100, item, number);
		}

		public string Current
		{
			// A null or non-interlock _list gives an empty string.
			get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
		}

		public void setMode(string mode)
		{
			// This is logged even when _list is not an interlock list, and in that case setMode
			// does nothing.
			onConsole?.Invoke($"CPLLCSDKDeviceListInterlock {Name}.setMode mode {mode}");
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
