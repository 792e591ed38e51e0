/*
 * A list of UI buttons for one UI item: the buttons are named after the item and numbered from 1,
 * and each press toggles its own button.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// Virtual subclass extension: a list of UI buttons.
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		/// <summary>The button names, such as source1, source2.</summary>
		protected readonly List<string> names = new List<string>();
		/// <summary>Whether each button is on.</summary>
		protected readonly List<bool> states = new List<bool>();

		/// <param name="owner">The program that owns the list.</param>
		/// <param name="coverType">The look of the buttons.</param>
		/// <param name="maxCount">The most buttons the list holds.</param>
		/// <param name="item">The UI item, which names the buttons.</param>
		/// <param name="number">How many buttons.</param>
		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int maxCount, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			for (int i = 1; i <= Math.Min(number, maxCount); i++)
			{
				names.Add(item + i);
				states.Add(false);
			}
		}

		public SOLNOTEC.SDK.ICPLLCOwner owner { get; private set; }
		public string coverType { get; private set; }

		/// <summary>
		/// A press of the button at index, from 0; an index outside the list does nothing.
		/// </summary>
		public virtual void press(int index)
		{
			if (index >= 0 && index < states.Count)
			{
				states[index] = !states[index];
			}
		}
	}
}
