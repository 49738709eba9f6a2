/*
 * Decides whether debug logging runs. It is on when atStart was given, when the host's alsoOn
 * check last answered true, or when either of two flag files in the debug folder is set. One flag
 * is named after the assembly and the other carries the wild name. Construct the switch, then call
 * Start, which reads the driver version, starts both flag watchers and, only when alsoOn is set,
 * starts polling the host. Flag changes and poll answers both end in Changed, which recomputes the
 * state under a lock, prints the transition, starts the logger on the way on and raises onChanged.
 * Dispose sets disposed first, so later callbacks return early.
 */
namespace SOLNOTEC.License
{
    using System;
    using System.Reflection;
    using Crestron.SimplSharp;
    using SOLNOTEC.Support;

    /// <summary>
    /// Reports whether debug logging should run, driven by flag files
    /// and an optional check by the host
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Raised with the new state, only when the state actually changes.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        /// <summary>
        /// Host check that turns logging on as well
        /// </summary>
        public Func<bool> alsoOn;

        private bool status;

        private Assembly assembly;
        private string module;
        private bool atStart;

        private SOLNOTECLogger logger = new SOLNOTECLogger();

        private SOLNOTECFileFlag developerFlag;
        private SOLNOTECFileFlag debugEnableFlag;
        private SOLNOTECPolling polling;

        private string version = "0.0.0.0";
        /// <summary>
        /// Last answer from alsoOn; an exception from the host check counts as false.
        /// </summary>
        private bool hostAnswer;
        private bool disposed;

        /// <summary>
        /// Guards the compare-and-set in Changed so two callers cannot both act on the same
        /// transition.
        /// </summary>
        private object gate = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="assembly">Assembly of the device</param>
        /// <param name="module">Module name for the console</param>
        /// <param name="atStart">Whether to log from the first line</param>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;

            // Logging can start before Start runs; only the logger starts here and no banner is
            // printed.
            this.SetOn(atStart);

            if (this.isOn)
            {
                this.Begin();
            }
        }

        /// <summary>
        /// The logger
        /// </summary>
        public SOLNOTECLogger Logger
        {
            get
            {
                return this.logger;
            }
        }

        private void SetLogger(SOLNOTECLogger value)
        {
            this.logger = value;
        }

        /// <summary>
        /// Whether logging is running
        /// </summary>
        public bool isOn
        {
            get
            {
                return this.status;
            }
        }

        private void SetOn(bool value)
        {
            this.status = value;
        }

        /// <summary>
        /// Version of the driver, printed when logging starts
        /// </summary>
        public string driverVersion
        {
            get
            {
                return this.version;
            }
        }

        private void SetDriverVersion(string value)
        {
            this.version = value;
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        public void Dispose()
        {
            this.onConsole?.Invoke("Dispose()");

            this.disposed = true;

            this.polling?.Dispose();

            this.developerFlag?.Dispose();
            this.debugEnableFlag?.Dispose();

            this.Logger?.Stop();
        }

        /// <summary>
        /// Initialises the switch
        /// </summary>
        public void Start()
        {
            string assemblyName = this.assembly.GetName().Name;

            this.SetDriverVersion(SOLNOTECLicenseFiles.driverVersion(this.assembly));

            // A blank version from the configuration is shown as 0.0.0.0.
            if (this.driverVersion == String.Empty)
            {
                this.SetDriverVersion("0.0.0.0");
            }

            this.onConsole?.Invoke("Start() " + assemblyName);

            // With atStart true, Changed always finds the state already on and returns early, so
            // this is the only place its banner is printed.
            if (this.atStart)
            {
                CrestronConsole.PrintLine(this.module + " v" + this.driverVersion + " debug logging on, located in \\User");
            }

            // The first flag uses the assembly name and the second the wild name, both in the
            // debug folder; either one being set turns logging on.
            this.developerFlag = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.cDebugFolder, assemblyName);
            this.debugEnableFlag = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.cDebugFolder, SOLNOTECLicenseFiles.cWild);

            // Both watchers report exceptions and changes through this switch before they start.
            foreach (var flag in new[] { this.developerFlag, this.debugEnableFlag })
            {
                flag.onException = this.Exception;
                flag.onChanged = this.Changed;
                flag.Start();
            }

            // Without a host check no polling is set up, and only the flags and atStart count.
            if (this.alsoOn == null)
            {
                return;
            }

            this.polling = new SOLNOTECPolling();
            this.polling.lowPriority = false;
            this.polling.onException = this.PollException;
            this.polling.onTimedout = this.Status;
            // Each tick of the poller calls Status.
            this.polling.Start(30);

            // Asks once straight away instead of waiting for the first tick.
            this.Status();
        }

        /// <summary>
        /// Asks the host again
        /// </summary>
        private void Status()
        {
            if (this.disposed)
            {
                return;
            }

            bool answer = false;

            try
            {
                // A null check and a throwing check both leave answer false.
                answer = this.alsoOn?.Invoke() ?? false;
            }
            catch (Exception e)
            {
                this.onException?.Invoke("alsoOn", e);
            }

            // Only a change in the host's answer triggers a recompute.
            if (answer == this.hostAnswer)
            {
                return;
            }

            this.hostAnswer = answer;

            this.Changed();
        }

        /// <summary>
        /// Writes a line, with nothing when off
        /// </summary>
        /// <param name="message">Text to write</param>
        public void Log(string message)
        {
            this.Logger.Log(message);
        }

        /// <summary>
        /// Evaluates the flags and the host's answer
        /// </summary>
        private void Changed()
        {
            this.onConsole?.Invoke("Changed()");

            if (this.disposed)
            {
                return;
            }

            bool on;

            lock (this.gate)
            {
                // On is the OR of all four sources, so clearing one leaves logging on while any
                // other is still set.
                on = this.atStart || this.hostAnswer || (this.developerFlag?.isSet ?? false) || (this.debugEnableFlag?.isSet ?? false);

                if (on == this.isOn)
                {
                    return;
                }

                CrestronConsole.PrintLine(this.module + " v" + this.driverVersion + " debug logging " + (on ? "on, located in \\User" : "off"));

                this.SetOn(on);

                if (on)
                {
                    this.Begin();
                }
                else
                {
                    this.Logger.Stop();
                }
            }

            // Raised after the lock is released, and only when the state changed.
            this.onChanged?.Invoke(on);
        }

        /// <summary>
        /// Starts the logger and routes its messages to the console
        /// </summary>
        private void Begin()
        {
            this.Logger.Start();

            // Keeps any displayMessage a caller set; otherwise lines go to the console prefixed
            // with the module name.
            if (this.Logger.displayMessage == null)
            {
                this.Logger.displayMessage = this.Console;
            }
        }

        /// <summary>
        /// Passes an exception on
        /// </summary>
        /// <param name="location">Where</param>
        /// <param name="exception">Exception</param>
        private void Exception(string location, Exception exception)
        {
            this.onException?.Invoke(location, exception);
        }

        /// <summary>
        /// Adapter for the flag watchers' callback; the reported state is ignored and every source
        /// is read again.
        /// </summary>
        private void Changed(bool status)
        {
            this.Changed();
        }

        private void PollException(string location, Exception e)
        {
            this.onException?.Invoke(location, e);
        }

        private void Console(string line)
        {
            CrestronConsole.PrintLine(this.module + " " + line);
        }
    }
}
