/*
 * Base of every extension: a configuration controller that owns a device, its settings and its
 * display lines, collects configuration errors by item id, and tells listeners when it changed.
 */
namespace SOLNOTEC.SDK.Extension
{
	using System;
	using System.Collections.Generic;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Attribute;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	public interface ICPLLCOwner
	{
		CPLLCSDKAttributes Settings { get; }
		Action<string> onConsole { get; }
		bool isTesting { get; }
		void onException(string area, Exception ex);
	}

	/// <summary>
	/// Display lines by key: title, feedback name and the text shown now.
	/// </summary>
	public class CPLLCSDKExtensionDisplay
	{
		public readonly Dictionary<string, string[]> Lines = new Dictionary<string, string[]>();

		public void addDisplay(string key, string title, string feedback, string text) =>
			Lines[key] = new[] { title, feedback, text ?? string.Empty };

		public void setLive(string key, string text)
		{
			if (Lines.TryGetValue(key, out var line))
				line[2] = text ?? string.Empty;
		}
	}

	public abstract class CPLLCSDKExtensionBase : DataDrivenConfigurationController, ICPLLCOwner, IDisposable
	{
		/// <summary>
		/// Raised by onUpdate with this extension.
		/// </summary>
		public event Action<CPLLCSDKExtensionBase> onUpdated;

		protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
		protected string _module;
		public readonly CPLLCSDKExtensionDisplay nd = new CPLLCSDKExtensionDisplay();

		protected CPLLCSDKExtensionBase(bool testing, bool secure, string id)
		{
			isTesting = testing;
			isSecure = secure;
			ControllerId = id;
			_module = GetType().Name;
			Settings.isTesting = testing;
		}

		public Action<string> onConsole { get; set; }
		public CPLLCSDKAttributes Settings { get; } = new CPLLCSDKAttributes();
		public string ControllerId { get; }
		public SOLNOTECBaseDevice Device { get; protected set; }
		public bool isTesting { get; set; }
		public bool isSecure { get; set; }
		public bool isLicensed { get; set; }
		public bool isEnabled { get; set; }

		public virtual object pollingScope => this;

		public virtual void onException(string area, Exception ex) =>
			onConsole?.Invoke(_module + " - " + area + " - " + ex.Message);

		protected void onUpdate() => onUpdated?.Invoke(this);

		protected virtual void onEnd() => onUpdate();

		/// <summary>
		/// Nothing of this driver polls on its own; the scope is logged so a stop can be traced.
		/// </summary>
		protected void stopPolling() => onConsole?.Invoke(_module + " - stopPolling - scope: " + pollingScope);

		protected virtual void onLicenseExpired() => isEnabled = false;

		protected virtual void onIsLicensed() => isEnabled = true;

		/// <summary>
		/// Passes a command on to the device only while the extension is enabled (licensed).
		/// </summary>
		protected void whenEnabled(Action command)
		{
			if (isEnabled)
				command();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(
			ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			eDict.Clear();
			base.ApplyConfigurationItems(action, stepId, values);
			return handleApplyConfigurationItemsReturn();
		}

		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() =>
			eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);

		public virtual void Dispose()
		{
			onUpdated = null;
			onConsole = null;
		}
	}
}
