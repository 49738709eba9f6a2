/*
 * Paired devices the platform adds: a light, a shade and a button list. Each drives its device
 * while enabled (licensed) and reports the device's changes as its own updates.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System.Collections.Generic;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Device;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	/// <summary>
	/// On, Off and Level go through whenEnabled, so while the extension is not enabled each command
	/// is dropped rather than queued.
	/// </summary>
	public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
	{
		private readonly SOLNOTECLightDevice _light;

		public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice light, bool testing, string coverType)
			: base(owner, light.ID)
		{
			Device = _light = light;
			UxCategory = DeviceUxCategory.Light;
			onDebuggingStateChange(testing);
			nativeSettings(coverType);
		}

		public void On() => whenEnabled(_light.setOn);

		public void Off() => whenEnabled(_light.setOff);

		/// <summary>
		/// Level as a fraction, 1.0 is full.
		/// </summary>
		public void Level(double level) => whenEnabled(() =>
		{
			// setI takes no argument, so the new fraction is first stored on the device's I; the
			// value is passed on without being clamped to 0..1.
			_light.I = level;
			_light.setI();
		});

		/// <summary>
		/// Any change of the device is reported as an update of this extension, whichever device
		/// object is passed.
		/// </summary>
		public override void updateDevice(SOLNOTECBaseDevice device) => onUpdate();
	}

	public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension
	{
		private readonly SOLNOTECCoverDevice _cover;

		public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECCoverDevice cover, bool testing, bool hasStop, bool hasPosition)
			: base(owner, cover.ID)
		{
			Device = _cover = cover;
			UxCategory = DeviceUxCategory.Shade;
			// The stop and position flags are written onto the device itself, so Stop reads them
			// from there.
			cover.hasStop = hasStop;
			cover.hasPosition = hasPosition;
			onDebuggingStateChange(testing);
			// The enum's name, "shade" or "blind", is passed as the cover type.
			nativeSettings(cover.Category.ToString());
		}

		public void Open() => whenEnabled(_cover.setOpen);

		public void Close() => whenEnabled(_cover.setClose);

		public void Stop()
		{
			// Same check as whenEnabled plus hasStop, so a cover paired without stop ignores Stop.
			if (isEnabled && _cover.hasStop)
				_cover.setStop();
		}

		/// <summary>
		/// Closed fraction, 1.0 is fully closed.
		/// </summary>
		public void Position(double position) => whenEnabled(() => _cover.setPosition(position));

		public override void updateDevice(SOLNOTECBaseDevice device) => onUpdate();
	}

	public class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
	{
		private readonly SOLNOTECListButtonsDevice _buttons;
		private readonly CPLLCSDKDeviceButtonList _sdk;

		public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice buttons, string domain,
			string coverType, string title, string icon, bool testing, List<string[]> items = null)
			: base(owner, buttons.ID)
		{
			Device = _buttons = buttons;
			UxCategory = DeviceUxCategory.Keypad;
			// The domain replaces the module name as the prefix of this extension's console lines,
			// as in pressedAtDevice.
			_module = domain;
			onDebuggingStateChange(testing);
			nativeSettings(coverType);
			Settings.uiTitle = title ?? buttons.Name;
			Settings.icon = icon;
			// This extension is the page's owner, so the page reads these Settings and logs
			// through this console.
			_sdk = new CPLLCSDKDeviceButtonList(this, buttons, domain);
			// Items may be null here; they are only stored until the page makes its list.
			_sdk.setItems(items);
		}

		public CPLLCSDKDeviceButtonList Page => _sdk;

		/// <summary>
		/// Button last pressed at the device, -1 for none.
		/// </summary>
		public int pressed { get; private set; } = -1;

		public void setItems(List<string[]> items) => _sdk.setItems(items);

		/// <summary>
		/// The page's list is null until its establishActions has run, and an index outside the
		/// items presses nothing; in both cases Press has no effect.
		/// </summary>
		public void Press(int index) => whenEnabled(() => _sdk.List?.press(index));

		public void pressedAtDevice(int number)
		{
			onConsole?.Invoke(string.Format("{0} - pressedAtDevice({1}) - {2}", _module, number, Device.Name));
			pressed = number;
			onUpdate();
		}

		public override void Link() => applyPage(_sdk, _buttons, true);

		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			_sdk.update();
			onUpdate();
		}
	}
}
