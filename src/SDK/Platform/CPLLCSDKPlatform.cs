/*
 * Base of a hub platform: a configuration controller whose applied steps reach the platform
 * through useApply, with the TCP and link settings, the debug switch, background linking with
 * retries, and the paired devices keyed by device ID, whose changes go out through Paired and
 * Updated.
 */
namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.License;
	using SOLNOTEC.SDK.Platform.Interfaces;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using Crestron.SimplSharp;

	/// <summary>
	/// Configuration items with their defaults; applied values replace the defaults.
	/// </summary>
	public class CPLLCSDKPlatformSettings
	{
		internal readonly Dictionary<string, object> defaults = new Dictionary<string, object>();
		internal readonly Dictionary<string, DriverEntityValue?> applied = new Dictionary<string, DriverEntityValue?>();

		public void establishIP(string host, long port)
		{
			defaults[Strings.Rako.MyHostname] = host;
			defaults[Strings.Rako.MyPort] = port;
		}

		/// <summary>
		/// An applied entry wins only when it holds a value; an entry applied as null falls back to
		/// the default, and an id found in neither gives null.
		/// </summary>
		private object get(string id) =>
			applied.TryGetValue(id, out var v) && v?.Value != null ? v.Value.Value
				: defaults.TryGetValue(id, out var d) ? d : null;

		/// <summary>
		/// getLong parses this text, so an applied "9762" and the default long 9762 both give 9762,
		/// while "abc" or a missing id give 0.
		/// </summary>
		public string getString(string id) => get(id)?.ToString();

		/// <summary>
		/// A value that is not a number gives 0.
		/// </summary>
		public long getLong(string id) => long.TryParse(get(id)?.ToString(), out var l) ? l : 0;
	}

	public abstract class CPLLCSDKPlatform : DataDrivenConfigurationController, IDisposable
	{
		/// <summary>
		/// Step ids: beginPlatform lists the TCP step and establishSOLNOTEC adds the link step
		/// after it; isTcpStep and isLinkStep match them only for the Apply action.
		/// </summary>
		public const string cTcpStep = "TcpSettings";
		public const string cLinkStep = "LinkSettings";
		/// <summary>
		/// Seconds before linkAgain runs its action.
		/// </summary>
		public static int cRetrySeconds = 30;

		public event Action<IPlatformExtension> Paired;
		public event Action<IPlatformExtension> Updated;

		public Action<string> onConsole;
		public readonly CPLLCSDKPlatformSettings settings = new CPLLCSDKPlatformSettings();
		public readonly Dictionary<string, IPlatformExtension> pairedDevices = new Dictionary<string, IPlatformExtension>();
		protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
		protected readonly SOLNOTECBaseDevice model;
		protected readonly string domain;
		protected readonly string manufacturer;
		private readonly SOLNOTECDebugSwitch debug;
		/// <summary>
		/// Set by useApply; ApplyConfigurationItems calls it after storing the values, and skips it
		/// while it is unset.
		/// </summary>
		private Action<ApplyConfigurationAction, string> apply;
		/// <summary>
		/// Holds the pending retry; linkAgain and linkDone swap it with Interlocked, so each new
		/// retry disposes the one before it.
		/// </summary>
		private Timer retry;
		private readonly List<string> steps = new List<string>();

		protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources,
			SOLNOTECBaseDevice model, string domain, string manufacturer)
		{
			this.model = model;
			this.domain = domain;
			this.manufacturer = manufacturer;
			// A change of the switch sets isTesting before handleDebug, so the console and each
			// paired extension follow the new state.
			debug = new SOLNOTECDebugSwitch(GetType().Assembly, domain, false)
			{
				onException = onException,
				onChanged = (on) => { isTesting = on; handleDebug(); }
			};
			debug.Start();
		}

		public bool isTesting { get; private set; }
		public bool isSecure { get; private set; }
		public string linkedKey { get; private set; }
		public IReadOnlyList<string> Steps => steps;

		public void onException(string area, Exception ex) =>
			CrestronConsole.PrintLine(string.Format("{0} exception in {1}: {2}", domain, area, ex.Message));

		public void onError(string message) => CrestronConsole.PrintLine(domain + " error: " + message);

		protected void beginPlatform(bool secure)
		{
			isSecure = secure;
			steps.Clear();
			steps.Add(cTcpStep);
		}

		protected void establishSOLNOTEC() => steps.Add(cLinkStep);

		protected void endPlatform() => RaiseDefinitionChangedEvent();

		protected void useApply(Action<ApplyConfigurationAction, string> apply) => this.apply = apply;

		protected bool isLinkStep(ApplyConfigurationAction action, string stepId) =>
			action == ApplyConfigurationAction.Apply && stepId == cLinkStep;

		protected bool isTcpStep(ApplyConfigurationAction action, string stepId) =>
			action == ApplyConfigurationAction.Apply && stepId == cTcpStep;

		/// <summary>
		/// Stores the values, lets the platform act on the step and returns what noAnswer
		/// recorded meanwhile.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(
			ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			// Errors are cleared under the lock because noAnswer may write from a background link;
			// anything it records after this call returns is not returned and is cleared by the
			// next apply.
			lock (eDict)
				eDict.Clear();
			base.ApplyConfigurationItems(action, stepId, values);
			// Each value is kept in settings.applied, replacing an earlier one for the same id,
			// before apply runs, so the platform reads the new values through settings.
			foreach (var kv in values)
				settings.applied[kv.Key] = kv.Value;
			apply?.Invoke(action, stepId);
			lock (eDict)
				return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
		}

		protected void linkInBackground(string key, Action action)
		{
			linkedKey = key;
			Task.Run(action);
		}

		/// <summary>
		/// Runs action once after cRetrySeconds; a later call or linkDone cancels it.
		/// </summary>
		protected void linkAgain(Action action)
		{
			// The timer is made unarmed and swapped in before Change arms it, so the earlier retry
			// is disposed before this one can fire; with 30 seconds it fires once after 30000 ms,
			// since the period is Infinite.
			var timer = new Timer(_ => action());
			Interlocked.Exchange(ref retry, timer)?.Dispose();
			timer.Change(cRetrySeconds * 1000, Timeout.Infinite);
		}

		/// <summary>
		/// Cancels the pending retry; with none pending it does nothing.
		/// </summary>
		protected void linkDone() => Interlocked.Exchange(ref retry, null)?.Dispose();

		protected void noAnswer(string key, string message)
		{
			// Recorded under the configuration item id, so a message recorded during an apply is
			// returned against that item.
			lock (eDict)
				eDict[key] = message;
			onError(message);
		}

		protected bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			lock (pairedDevices)
				return pairedDevices.ContainsKey(device.ID);
		}

		public IPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
		{
			lock (pairedDevices)
				return pairedDevices.TryGetValue(device.ID, out var e) ? e : null;
		}

		protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
		{
			onConsole?.Invoke(string.Format("{0}:establishPairedDevice {1} {2} {3}", domain, device.ID, device.Name, category));
			// The extension is stored and wired before Link, so updates and console lines it
			// raises while linking already reach Updated and onConsole; an existing entry with the
			// same ID is replaced.
			lock (pairedDevices)
				pairedDevices[device.ID] = extension;
			if (extension is CPLLCSDKPlatformExtension ext)
			{
				ext.onExtensionConsole += (s) => onConsole?.Invoke(s);
				ext.onExtensionException += onException;
				ext.onUpdated += (e) => Updated?.Invoke(ext);
			}
			extension.Link();
			Paired?.Invoke(extension);
		}

		/// <summary>
		/// Updates for devices that are not paired are ignored.
		/// </summary>
		protected void onUpdate(SOLNOTECBaseDevice device) => pairedDevice(device)?.updateDevice(device);

		protected void onEnd() => onConsole?.Invoke(string.Format("{0}:onEnd paired: {1}", domain, pairedDevices.Count));

		/// <summary>
		/// The console is wired only while the debug switch is on.
		/// </summary>
		protected virtual void handleDebug()
		{
			// The extensions are called on a copy taken under the lock, so none of them runs while
			// pairedDevices is locked.
			onConsole = isTesting ? new Action<string>(debug.Log) : null;
			List<IPlatformExtension> paired;
			lock (pairedDevices)
				paired = new List<IPlatformExtension>(pairedDevices.Values);
			foreach (var p in paired)
				p.onDebuggingStateChange(isTesting);
		}

		public virtual void Dispose()
		{
			// A pending retry is stopped first; the map is then emptied under the lock, and each
			// extension is disconnected and then disposed outside it.
			linkDone();
			debug.Dispose();
			List<IPlatformExtension> paired;
			lock (pairedDevices)
			{
				paired = new List<IPlatformExtension>(pairedDevices.Values);
				pairedDevices.Clear();
			}
			foreach (var p in paired)
			{
				p.onPlatformDisconnect();
				p.Dispose();
			}
		}
	}
}
