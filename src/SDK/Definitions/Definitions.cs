/*
 * Callback types and the page interfaces a device page goes through: attributes, actions, events,
 * initialization, then updates.
 */
namespace SOLNOTEC.SDK.Definitions
{
	using System;

	public delegate void sendString(string text);
	public delegate void sendException(string area, Exception ex);

	public interface ICPLLCDevice
	{
		void RetrieveAttributes();
		void establishActions();
		void establishEvents();
		void handleInitialization();
	}

	public interface ICPLLCDeviceExtension
	{
		void update();
	}
}
