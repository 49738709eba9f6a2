/*
 * Texts, configuration item ids and icons the hub platform and its paired devices use.
 */
namespace SOLNOTEC.SDK
{
	public static class Strings
	{
		public static class Rako
		{
			public const string Domain = "Rako";
			public const string Manufacturer = "Rako Controls";
			public const string DomainButtons = "RakoButtons";
			/// <summary>
			/// Configuration item ids; the same keys hold the applied values and establishIP's
			/// defaults.
			/// </summary>
			public const string MyHostname = "MyHostname";
			public const string MyPort = "MyPort";
			/// <summary>
			/// Format patterns: NewLinkKey and HubAnswerNullTryAgain take two values, so "hub" and
			/// 9762 give "hub:9762"; MyKeyX takes one, with 3 giving "MyKey3".
			/// </summary>
			public const string NewLinkKey = "{0}:{1}";
			public const string HubNotLoaded = "The hub at {0} refused the event connection.";
			public const string HubAnswerNullTryAgain = "No hub answered at {0}:{1}; trying again.";
			public const string InterfaceNotLoaded = "The hub interface did not load.";
			public const string MyKeyX = "MyKey{0}";
			public const string DisplayLineFeedback = "DisplayLine";
		}
	}

	public static class ShadeIcon
	{
		public const string Rakogif = "Rako.gif";
	}
}
