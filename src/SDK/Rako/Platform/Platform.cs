/*
 * Runs the hub platform. It sets a default TCP port, wires the protocol object's callbacks to its
 * own handlers, and links to the hub when the link or TCP configuration step is applied and
 * nothing is paired yet. Linking first checks the hub, then links in the background; retries and
 * results are dropped if the platform is disposed or the settings change meanwhile. Devices the
 * protocol reports become paired lights, shades or button lists, and later reports for them go out
 * as updates. Room button presses are forwarded to the matching paired button list.
 */
namespace SOLNOTEC.SDK.Rako.Platform
{
	using System;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.Device.Rako;
	using SOLNOTEC.SDK.Platform;
	using SOLNOTEC.SDK.Platform.Interfaces;
	using Crestron.DeviceDrivers.EntityModel;
	using Crestron.DeviceDrivers.SDK;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	public class Platform: CPLLCSDKPlatform
	{
		private static SOLNOTECBaseDevice _platformModel = 
			new SOLNOTECBaseDevice { Name = "Rako", URL = "https://rako.zendesk.com/hc/en-au/sections/200074241-Commands" };

		private volatile bool _disposed;
		private volatile bool _linkFailed;
		private readonly SOLNOTECRako _rako = new SOLNOTECRako();
		/// <summary>
		/// Counts link attempts; a retry carries the count from its own attempt and is dropped once
		/// a newer attempt starts.
		/// </summary>
		private volatile int _linkAttempts;
		/// <summary>
		/// Link key of the latest attempt; link compares against it so work for old settings stops.
		/// </summary>
		private volatile string _latestLinkKey;

		public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
			: base(args, resources, _platformModel, Strings.Rako.Domain, Strings.Rako.Manufacturer)
		{
			try
			{
				establishPlatform();
				establishProtocol();

				// Passes the overload taking action and stepId, so configuration applies can start
				// a link.
				useApply(establishPlatform);
			}
			catch (Exception ex)
			{
				onException("Platform()", ex);
			}
		}

		public override void Dispose()
		{
			onConsole?.Invoke("Platform:Dispose");

			// Set before teardown so callbacks from the protocol object during disposal are
			// ignored.
			_disposed = true;
			base.Dispose();
			_rako.Dispose();
		}

		protected override void handleDebug()
		{
			onConsole?.Invoke("Platform:handleDebug");

			base.handleDebug();
			// Pushes the current console and testing state to the protocol object again.
			_rako.setConsole(onConsole);
			_rako.setTesting(isTesting);
		}

		private void establishPlatform()
		{
			onConsole?.Invoke("Platform:establishPlatform");

			beginPlatform(false);

			settings.establishIP(string.Empty, SOLNOTECRako.cPort);

			establishSOLNOTEC();

			endPlatform();
		}

		private void establishProtocol()
		{
			onConsole?.Invoke("Platform:establishProtocol");

			_rako.onException = onException;
			_rako.onError = onError;
			_rako.onInvalidIP = onInvalidIP;
			_rako.onAdd = applyDevice;
			_rako.onUpdate = updateDevice;
			_rako.onEnd = Rako_onEnd;
			
			_rako.setConsole(onConsole);
			_rako.setTesting(isTesting);
		}

		private void establishPlatform(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
		{
			onConsole?.Invoke(
				string.Format("{0}:establishProtocol(action: {1} step: {2})", Strings.Rako.Domain, action, stepId));

			// Links only on the link or TCP step, and only while no devices are paired.
			if ((isLinkStep(action, stepId) || isTcpStep(action, stepId)) && pairedDevices.Count == 0)
				tryLink();
		}

		private void tryLink()
		{
			onConsole?.Invoke("Platform:tryLink");

			string newAddress = (settings.getString(Strings.Rako.MyHostname) ?? string.Empty).Trim();
			int port = (int)settings.getLong(Strings.Rako.MyPort);
			// A missing or non-positive port falls back to 9762.
			if (port <= 0)
				port = SOLNOTECRako.cPort;
			string newLinkKey = string.Format(Strings.Rako.NewLinkKey, newAddress, port);

			// Incremented before the same-key check, so even a skipped attempt cancels pending
			// retries.
			int ordinal = ++_linkAttempts;
			// The same host and port with no earlier failure means the link stands, and nothing is
			// done.
			if (newLinkKey == linkedKey && !_linkFailed)
				return;
			_latestLinkKey = newLinkKey;
			linkDone();
			// An empty hostname leaves the new key recorded and stops before any hub check.
			if (newAddress == string.Empty)
				return;

			var hubCheck = _rako.checkHub(newAddress, port);
			onConsole?.Invoke(
				string.Format("{0}:establishProtocol(HubCheck: {1} {2} {3})", Strings.Rako.Domain, newAddress, port, hubCheck));

			// checkHub yields a nullable bool. False reports the hub as not loaded; null reports
			// no answer, marks the link failed and schedules a retry; true links in the
			// background.
			if (hubCheck == false)
				noAnswer(Strings.Rako.MyHostname, string.Format(Strings.Rako.HubNotLoaded, newAddress));
			else if (hubCheck == null)
			{
				noAnswer(Strings.Rako.MyHostname, string.Format(Strings.Rako.HubAnswerNullTryAgain, newAddress, port));
				_linkFailed = true;
				linkAgain(() => retryLink(newAddress, port, newLinkKey, ordinal));
			}
			else
			{
				_linkFailed = false;
				linkInBackground(newLinkKey, () => link(newAddress, port, newLinkKey));
			}
		}

		private void retryLink(string address, int port, string linkKey, int ordinal)
		{
			onConsole?.Invoke(string.Format("{0}:retryLink({1} {2})", Strings.Rako.Domain, address, port));

			if (_disposed || ordinal != _linkAttempts)
				return;
			linkInBackground(linkKey, () => link(address, port, linkKey));
		}

		private void link(string address, int port, string linkKey)
		{
			onConsole?.Invoke(string.Format("{0}:link({1} {2})", Strings.Rako.Domain, address, port));

			try
			{
				if (_disposed || linkKey != _latestLinkKey) // so we don't do anything if user changed settings
					return;
				bool success = _rako.Link(address, port, isTesting);
				onConsole?.Invoke(string.Format("{0}:establishProtocol(HubCheck: {1} {2} {3})", Strings.Rako.Domain, address, port, success));
				// The link call blocks, so disposal and a settings change are checked again once
				// it returns.
				if (_disposed)
					return;
				if (linkKey != _latestLinkKey)
					return;
				// On failure, the retry callback reports the interface as not loaded, then
				// schedules one more report if the settings are still unchanged.
				_linkFailed = !success;
				if (success)
					linkDone();
				else
					linkAgain(() =>
						{
							noAnswer(Strings.Rako.MyHostname, Strings.Rako.InterfaceNotLoaded);

							if (!_disposed && linkKey == _latestLinkKey)
								linkAgain(() => noAnswer(Strings.Rako.MyHostname, Strings.Rako.InterfaceNotLoaded));
						}
					);
			}
			catch (Exception ex)
			{
				onException("Platform:establishProtocol:fud", ex);
			}
		}

		private void Rako_onEnd()
		{
			onConsole?.Invoke("Platform:Rako_onEnd");

			try
			{
				onEnd();
			}
			catch (Exception ex)
			{
				onException("Platform:Rako_onEnd", ex);
			}
		}

		private void applyDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke("Platform:applyDevice -> " + device.ID + " - " + device.Name);

			try
			{
				if (_disposed)
					return;

				// A device already paired is not re-created; for a room, only its button list
				// items are refreshed.
				if (filterPairedDevice(device))
				{
					if (device is RakoRoom room && pairedDevice(room) is CPLLCSDKPairedButtonList list)
						list.setItems(room.Items());
					return;
				}

				IPlatformExtension extension = null;
				// Lights become paired lights. Blinds become shades, with position only if the
				// blind has one. Rooms become button lists without saved state, titled by room
				// name. Other types are ignored.
				switch (device)
				{
				case RakoLight light:
					extension =
						new CPLLCSDKPairedLight(this, light, isTesting, null);
					break;
				case RakoBlind blind:
					extension =
						new CPLLCSDKPairedShade(
							this, blind, isTesting, true, blind.hasPosition);
					break;
				case RakoRoom room:
					extension =
						new CPLLCSDKPairedButtonList(this, room, Strings.Rako.DomainButtons, null, null, ShadeIcon.Rakogif, isTesting, items: room.Items())
							{ Settings = { useSaveState = false, uiTitle = room.Name } };
					// Room presses go to onRakoRoomPressed, which forwards the button number to
					// the paired list.
					room.onPressed = onRakoRoomPressed;
					break;
				}

				if (extension == null)
					return;

				establishPairedDevice(
					extension, device, extension.UxCategory);
			}
			catch (Exception ex)
			{
				onException("applyDevice", ex);
			}
		}

		private void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke("Platform:updateDevice -> " + device.ID);

			try
			{
				if (_disposed)
					return;

				onUpdate(device);
			}
			catch (Exception ex)
			{
				onException("updateDevice", ex);
			}
		}

		private void onInvalidIP()
		{
			onConsole?.Invoke("Platform:onInvalidIP");
		}

		/// <summary>
		/// Does nothing if the room has no paired button list.
		/// </summary>
		private void onRakoRoomPressed(RakoRoom room, int number)
		{
			(pairedDevice(room) as CPLLCSDKPairedButtonList)?.pressedAtDevice(number);
		}
	}
}
