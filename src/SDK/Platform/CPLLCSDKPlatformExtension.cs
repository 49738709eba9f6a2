/*
 * Serves as the base for paired devices the platform adds. It ties each device extension to its
 * owning platform, copies the owner's testing and secure flags, and sends console text and
 * exceptions out through two events. When configuration is applied, the extension marks itself
 * applied and calls the applyDevice callback before the base class stores the values; applyPaired
 * adds a per-device completion callback on top of that. applyPage then builds the device page in a
 * fixed order and raises the definition change. establishDisplay fills a list of display lines,
 * which are later pushed to the device by key as live feedback.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Definitions;
	using SOLNOTEC.SDK.Platform.Interfaces;
	using SOLNOTEC.SDK.Extension;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	public class CPLLCSDKPlatformExtension
		: CPLLCSDKExtensionBase, IPlatformDevice
	{
		#region Delegates

		/// <summary>
		/// Raised with each console line the extension writes; the constructor routes onConsole
		/// here.
		/// </summary>
		public event sendString onExtensionConsole;
		/// <summary>
		/// Raised by onException, so subscribers receive every error this extension reports.
		/// </summary>
		public event sendException onExtensionException;

		#endregion

		#region Private variables

		private CPLLCSDKPlatform _owner;
		private DeviceUxCategory _uxCategory;
		private bool _hasApplied;
		/// <summary>
		/// Called from markApplied with this extension whenever configuration is applied.
		/// </summary>
		internal Action<CPLLCSDKPlatformExtension> applyDevice;
		protected internal Func<bool, IPlatformExtension> remake;
		protected Action disposeWrapper;
		/// <summary>
		/// Set to 1 by the first Dispose call; later calls see 1 and skip teardown.
		/// </summary>
		private int _disposeState;
		/// <summary>
		/// Each entry holds three strings: the display key, the line title and its current text.
		/// </summary>
		private readonly List<string[]> _display = new List<string[]>();

		#endregion

		/// <summary>
		/// Passes the owner's testing and secure flags to the base; any exception is reported
		/// through onException rather than thrown.
		/// </summary>
		protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
			: base(owner.isTesting, owner.isSecure, id)
		{
			try
			{
				this.owner = owner;
				onConsole = (input) => onExtensionConsole?.Invoke(input);
				Settings.isExtension = false;
				// Starts licensed and enabled; onLicenseStateChanged changes licensing later.
				isLicensed = true;
				isEnabled = true;
			}
			catch (Exception ex)
			{
				onException("CPLLCSDKPlatformExtension()", ex);
			}
		}
		#region Internal methods

		internal CPLLCSDKPlatform owner
		{
			get { return _owner; }
			set { _owner = value; }
		}

		public DeviceUxCategory UxCategory
		{
			get { return _uxCategory; }
			set { _uxCategory = value; }
		}

		public bool hasApplied
		{
			get { return _hasApplied; }
		}

		internal void setApplied(bool value)
		{
			_hasApplied = value;
		}

		#endregion

		#region SOLNOTECBaseExtension Implementation

		public override void onException(string area, Exception ex)
		{
			onExtensionException?.Invoke(area, ex);
		}
		public override void Dispose()
		{
			onConsole?.Invoke("CPLLCSDKPlatformExtension:Dispose - " + ControllerId);
			// Interlocked.Exchange makes teardown run once even with concurrent calls; the console
			// line above still prints on every call.
			if (Interlocked.Exchange(ref _disposeState, 1) != 0)
				return;
			try
			{
				stopPolling();
				disposeWrapper?.Invoke();
			}
			catch (Exception ex)
			{
				onException("CPLLCSDKPlatformExtension:Dispose", ex);
			}
			// Polling and the wrapper are stopped before the base is disposed, and base disposal
			// still runs if they throw.
			base.Dispose();
		}

		#endregion

		#region CPLLCSDKPairedExtension overrides

		/// <summary>
		/// Used to force an update.
		/// </summary>
		public virtual void Update()
		{
			onUpdate();
		}

		public virtual void Link()
		{
		}

		public virtual void Trigger(string user)
		{
		}
		#endregion

		#region IPlatformExtension implementation

		public virtual void updateDevice(SOLNOTECBaseDevice device)
		{
		}

		public virtual void onDebuggingStateChange(bool state)
		{
			// Keeps the instance flag and the Settings flag in step.
			isTesting = state;
			Settings.isTesting = state;
		}

		public virtual void onPlatformDisconnect()
		{
			stopPolling();
		}

		#endregion

		/// <summary>
		/// Polling is scoped to the owning platform rather than to this extension.
		/// </summary>
		public override object pollingScope => owner;

		protected override ConfigurationItemErrors ApplyConfigurationItems(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values)
		{
			// Marks the extension applied and notifies the owner before the base stores the
			// values.
			markApplied();
			return base.ApplyConfigurationItems(action, stepId, values);
		}

		private void markApplied()
		{
			onConsole?.Invoke("CPLLCSDKPlatformExtension:markApplied - " + ControllerId);
			setApplied(true);
			applyDevice?.Invoke(this);
		}

		protected ConfigurationItemErrors applyPaired(
			SOLNOTECBaseDevice device,
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values,
			Action applied
			)
		{
			onConsole?.Invoke(string.Format("{0} - CPLLCSDKPlatformExtension:applyPaired - paired device ({1}, {2}, {3})", _module, device.Name, action, stepId));

			// The AdvancedSettings step returns null at once, without marking applied or storing
			// values.
			if (stepId == "AdvancedSettings")
				return null;

			markApplied();
			base.ApplyConfigurationItems(action, stepId, values);
			// The applied callback runs only when eDict is empty after the base apply.
			if (eDict.Count == 0)
				applied?.Invoke();

			return handleApplyConfigurationItemsReturn();
		}

		protected void applyPage<T>(
			T sdk, SOLNOTECBaseDevice polled = null, bool update = false)
			where T : ICPLLCDevice
			, ICPLLCDeviceExtension
		{
			onConsole?.Invoke(string.Format("{0} - CPLLCSDKPlatformExtension:applyPage - update({1})", _module, update));

			// The page is built in this order: attributes, actions, events, then initialization.
			// An update runs only when asked, and always before the definition change is raised
			// and onEnd runs.
			sdk.RetrieveAttributes();
			sdk.establishActions();
			sdk.establishEvents();
			sdk.handleInitialization();

			if (update)
				sdk.update();

			RaiseDefinitionChangedEvent();

			onEnd();

			// A polled device gets one immediate poll so the new page shows current state.
			if (polled != null && polled.hasPolling)
				polled.pollingUpdate();
		}

		protected void nativeSettings(string coverType = null)
		{
			onConsole?.Invoke(_module + " - CPLLCSDKPlatformExtension:nativeSettings - coverType: " + coverType);

			// Turns off serial use, actions, events, UI, click, tile-only and pin, and clears the
			// home, room, click, feedback and tile-only defaults; coverType is kept unless a value
			// is passed.
			Settings.isSerial = false;
			Settings.isDevice = true;
			if (coverType != null)
				Settings.coverType = coverType;
			Settings.hasActions = false;
			Settings.hasEvents = false;
			Settings.hasUi = false;
			Settings.hasClick = false;
			Settings.hasTileOnly = false;
			Settings.hasPin = false;

			Settings.defHome = false;
			Settings.defRoom = false;
			Settings.defClick = false;
			Settings.defFeedback = false;
			Settings.defTileOnly = false;
		}

		protected void pageSettings()
		{
			onConsole?.Invoke(_module + " - CPLLCSDKPlatformExtension:pageSettings");

			// Prompts only for screen and pin, defaults the device to a room, and turns actions
			// and events on.
			Settings.promptScreen = true;
			Settings.promptClick = false;
			Settings.promptFields = false;
			Settings.promptPin = true;
			Settings.promptAuto = false;
			Settings.promptAutoSeconds = false;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = false;
			Settings.promptPolling = false;
			Settings.promptIcons = false;
			Settings.defHome = false;
			Settings.defRoom = true;
			Settings.useOnlyFeedback = false;
			Settings.forceFeedback = false;

			Settings.hasActions = true;
			Settings.hasEvents = true;
		}

		protected void establishDisplay(
			IEnumerable<KeyValuePair<string, string>> display)
		{
			onConsole?.Invoke(_module + " - CPLLCSDKPlatformExtension:establishDisplay");

			// A null list adds nothing. Keys are numbered from 1 by position, so the second pair
			// gets MyKeyX formatted with 2; a second call appends rather than replaces.
			var lines = (display ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
			for (int i = 0; i < lines.Count; i++)
				_display.Add(new string[]
					{
						string.Format(Strings.Rako.MyKeyX, i + 1),
						lines[i].Key,
						lines[i].Value ?? string.Empty
					});
		}

		protected void addDisplayLines()
		{
			onConsole?.Invoke(string.Format("{0} - CPLLCSDKPlatformExtension:addDisplayLines - lines: {1}", _module, _display.Count));
			foreach (var line in _display)
				nd.addDisplay(line[0], line[1], Strings.Rako.DisplayLineFeedback, line[2]);
		}

		protected List<KeyValuePair<string, string>> displayLines()
		{
			onConsole?.Invoke(string.Format("{0} - CPLLCSDKPlatformExtension:displayLines - lines: {1}", _module, _display.Count));
			// Returns title and text pairs, dropping the key.
			return _display.Select(line => new KeyValuePair<string, string>(line[1], line[2])).ToList();
		}

		protected virtual bool showsDisplay => true;

		public void setDisplay(string title, string text)
		{
			onConsole?.Invoke(
				_module + "--CPLLCSDKPlatformExtension:SetDisplay -> " + Device?.Name + " - " + title + " = " + text);

			// Matches the first line whose title equals title; an unknown title is ignored.
			var line = _display.FirstOrDefault(l => l[1] == title);
			if (line == null)
				return;

			// Null text is stored as empty. The text is stored even when showsDisplay is false, so
			// showDisplay can push it later.
			line[2] = text ?? string.Empty;
			if (showsDisplay)
				nd?.setLive(line[0], line[2]);
		}

		protected void showDisplay()
		{
			onConsole?.Invoke(string.Format("{0} - {1} - CPLLCSDKPlatformExtension:showDisplay - lines: {2}", _module, Device?.Name, _display.Count));
			// Pushes every line regardless of showsDisplay.
			foreach (var line in _display)
				nd?.setLive(line[0], line[2]);
		}

		public void onLicenseStateChanged(bool state)
		{
			onConsole?.Invoke(string.Format("CPLLCSDKPlatformExtension:onLicenseStateChanged - state: {0}", state));

			// Calls onLicenseExpired on false and onIsLicensed on true.
			isLicensed = state;
			if (!isLicensed)
				onLicenseExpired();
			else
				onIsLicensed();
		}
	}
}
