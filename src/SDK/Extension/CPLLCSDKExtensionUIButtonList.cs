/*
 * A list of buttons on a device page: numbered from firstId, each item a title and an icon, one of
 * them marked current. Pressing a button passes its index and item to onPress.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using System.Collections.Generic;

	public class CPLLCSDKExtensionUIButtonList
	{
		public Action<int, string[]> onPress;
		protected readonly ICPLLCOwner owner;
		public readonly string coverType;
		public readonly int firstId;
		public readonly string item;
		public readonly int number;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.firstId = firstId;
			this.item = item;
			this.number = number;
		}

		public List<string[]> Items { get; private set; } = new List<string[]>();

		/// <summary>
		/// Index of the current item, -1 for none.
		/// </summary>
		public int current { get; private set; } = -1;

		/// <summary>
		/// Keeps at most number items.
		/// </summary>
		public void setItems(List<string[]> items)
		{
			Items = (items ?? new List<string[]>()).GetRange(0, Math.Min(number, items?.Count ?? 0));
			owner.onConsole?.Invoke(string.Format("{0} setItems({1})", item, Items.Count));
		}

		/// <summary>
		/// An index outside the items presses nothing.
		/// </summary>
		public void press(int index)
		{
			owner.onConsole?.Invoke(string.Format("{0} press({1})", item, index));
			if (index >= 0 && index < Items.Count)
				onPress?.Invoke(index, Items[index]);
		}

		public void setCurrent(int index) => current = index >= 0 && index < Items.Count ? index : -1;
	}

	/// <summary>
	/// A button list where one item stands for the mode in force.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
			: base(owner, coverType, firstId, item, number)
		{
		}

		/// <summary>
		/// Title of the current item, empty for none.
		/// </summary>
		public string Current => current >= 0 ? Items[current][0] : string.Empty;

		/// <summary>
		/// Marks the item titled mode as current; an unknown mode marks none.
		/// </summary>
		public void setMode(string mode) => setCurrent(Items.FindIndex(i => i[0] == mode));
	}
}
