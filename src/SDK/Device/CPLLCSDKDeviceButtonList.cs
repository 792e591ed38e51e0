/*
 * Builds a button list for one UI item of a list-buttons device, through newList, which
 * subclasses override to build other kinds of list, and hands presses on to it.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// Low-level SDK device of a list of UI buttons.
	/// </summary>
	public class CPLLCSDKDeviceButtonList
	{
		public Action<string> onConsole;

		/// <summary>The list this device built.</summary>
		protected CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			ownerDevice = owner;
			this.device = device;
			Name = item;
			_list = newList(item, number);
		}

		/// <summary>The UI item the list is for.</summary>
		public string Name { get; private set; }
		public ICPLLCOwner ownerDevice { get; private set; }
		public SOLNOTECListButtonsDevice device { get; private set; }

		/// <summary>
		/// Builds the list: number buttons for the UI item, at most 100.
		/// </summary>
		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return new CPLLCSDKExtensionUIButtonList(ownerDevice, device.coverType, 100, item, number);
		}

		/// <summary>
		/// A press of the button at index, from 0.
		/// </summary>
		public void press(int index)
		{
			_list?.press(index);
		}
	}
}
