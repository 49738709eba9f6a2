/*
 * What the platform holds of each paired device.
 */
namespace SOLNOTEC.SDK.Platform.Interfaces
{
	using System;
	using SOLNOTEC.BaseClass;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	/// <summary>
	/// A paired device as the platform holds it: Link runs when it is paired, updateDevice on each
	/// device change, and onPlatformDisconnect before Dispose when the platform ends.
	/// </summary>
	public interface IPlatformExtension : IDisposable
	{
		DeviceUxCategory UxCategory { get; }
		SOLNOTECBaseDevice Device { get; }
		void Link();
		void updateDevice(SOLNOTECBaseDevice device);
		void onDebuggingStateChange(bool state);
		void onPlatformDisconnect();
	}

	public interface IPlatformDevice : IPlatformExtension
	{
	}
}
