/*
 * Settings of an extension: which parts its page has, what it prompts for and its defaults.
 */
namespace SOLNOTEC.SDK.Attribute
{
	public class CPLLCSDKAttributes
	{
		public bool isExtension, isTesting, isSerial, isDevice;
		public string coverType, uiTitle, icon;
		public bool hasActions, hasEvents, hasUi, hasClick, hasTileOnly, hasPin;
		public bool defHome, defRoom, defClick, defFeedback, defTileOnly;
		public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptAutoSeconds;
		public bool promptFeedback, promptTileOnly, promptPolling, promptIcons;
		public bool useOnlyFeedback, forceFeedback, useSaveState = true;
	}
}
