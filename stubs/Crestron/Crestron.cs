// Stand-in for the controller host's SDK and runtime (Crestron.* namespaces), which can't be had
// here: only the members that src/ calls, doing the plain work a host would do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) => Console.WriteLine(message);

        // Answers a console command from the environment variable CRESTRON_<COMMAND>, one CRLF-ended
        // line per line of its value; false when it is not set.
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            var text = Environment.GetEnvironmentVariable("CRESTRON_" + command.ToUpperInvariant());
            if (text == null) return false;
            response = string.Concat(text.Split('\n').Select(l => l.TrimEnd('\r') + "\r\n"));
            return true;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs { }
    public class DriverImplementationResources { }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public object Value;
        public DriverEntityValue(object value) { Value = value; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel.Data;

    public enum DeviceUxCategory { Light, Shade, Keypad }

    // Item id and message of each configuration item that was refused.
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
    }

    // The host applies a configuration step through ApplyConfiguration; values applied so far are kept.
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        public event EventHandler DefinitionChanged;
        protected readonly Dictionary<string, DriverEntityValue?> configurationValues = new Dictionary<string, DriverEntityValue?>();

        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            => ApplyConfigurationItems(action, stepId, values);

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var kv in values) configurationValues[kv.Key] = kv.Value;
            return null;
        }

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke(this, EventArgs.Empty);
    }
}
