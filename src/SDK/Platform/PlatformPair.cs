/*
 * Holds a key and object-name pair, and creates paired-device objects by class name through
 * reflection.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Reflection;
	using SOLNOTEC.BaseClass;

	public class PlatformPair
	{
		#region Public Properties
		private string _key;
		private string _object;

		public PlatformPair(string key, string objectName)
		{
			Key = key;
			Object = objectName;
		}

		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		public string Object
		{
			get { return _object; }
			set { _object = value; }
		}
		#endregion

		#region Pair Functions
		/// <summary>
		/// Looks up SOLNOTEC.SDK.Platform.Paired plus domain. It tries Type.GetType first, which
		/// searches the calling assembly and mscorlib, then every loaded assembly. The type needs a
		/// constructor taking owner, device and the testing flag. Null is returned when no type is
		/// found.
		/// </summary>
		public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
		{
			string fullClassName = "SOLNOTEC.SDK.Platform.Paired." + domain;
			var pairedType = Type.GetType(fullClassName);
			if (pairedType != null)
				return Activator.CreateInstance(pairedType, new object[] { owner, device, testing });
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				pairedType = a.GetType(fullClassName);
				if (pairedType != null)
					break;
			}
			if (pairedType != null)
				return Activator.CreateInstance(pairedType, new object[] { owner, device, testing });
			return null;
		}
		#endregion
	}
}
