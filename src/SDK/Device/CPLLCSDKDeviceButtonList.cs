/*
 * Page of a button-list device: its list takes the owner's settings, a press on the list goes to
 * the device's setPress, and an update marks the device's current item.
 */
namespace SOLNOTEC.SDK.Device
{
	using System;
	using System.Collections.Generic;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Attribute;
	using SOLNOTEC.SDK.Definitions;
	using SOLNOTEC.SDK.Extension;

	/// <summary>
	/// Calls must follow the ICPLLCDevice order: RetrieveAttributes before establishActions, since
	/// newList reads the stored settings, and establishActions before establishEvents, which sets
	/// onPress on the list made there.
	/// </summary>
	public class CPLLCSDKDeviceButtonList : ICPLLCDevice, ICPLLCDeviceExtension
	{
		private readonly ICPLLCOwner _owner;
		private readonly SOLNOTECListButtonsDevice _device;
		private readonly string _item;
		private readonly int _number;
		private CPLLCSDKAttributes _meta;
		/// <summary>
		/// Items given before establishActions are kept here so the list made there starts with
		/// them; they may be null, and the list turns null into an empty list.
		/// </summary>
		private List<string[]> _items;
		protected CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
		{
			_owner = owner;
			_device = device;
			_item = item;
			_number = number;
		}

		protected ICPLLCOwner owner() => _owner;
		protected SOLNOTECListButtonsDevice device() => _device;
		protected CPLLCSDKAttributes meta() => _meta;
		protected Action<string> onConsole => _owner.onConsole;

		public CPLLCSDKExtensionUIButtonList List => _list;

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) =>
			new CPLLCSDKExtensionUIButtonList(_owner, meta().coverType, 100, item, number);

		public void RetrieveAttributes() => _meta = _owner.Settings;

		public void establishActions()
		{
			_list = newList(_item, _number);
			_list.setItems(_items);
		}

		public void establishEvents() => _list.onPress = (index, values) => _device.setPress(index, values);

		public void handleInitialization() => update();

		public void update()
		{
			// Only devices that report a current entry set the mark; a current of -1 or past the
			// list's end clears it. Before establishActions there is no list, so nothing is
			// marked.
			if (_device.hasCurrent)
				_list?.setCurrent(_device.current);
		}

		public void setItems(List<string[]> items)
		{
			_items = items;
			_list?.setItems(items);
			update();
		}
	}
}
