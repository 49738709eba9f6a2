/*
 * Device bases: what every device shows (names, address, availability) and the commands each kind
 * of device takes, which the driver's own devices carry out.
 */
namespace SOLNOTEC.BaseClass
{
    using System;
    using System.Collections.Generic;

    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string ID { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public bool isOn { get; set; }
        public bool hasPolling { get; set; }
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>Asks the device for its state; a device with polling overrides it.</summary>
        public virtual void pollingUpdate() { }
    }

    /// <summary>Range of the device's own level that I (0..1) stands for.</summary>
    public class SOLNOTECScale
    {
        public double deviceMin;
        public double deviceMax = 1;
    }

    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECScale IScale { get; } = new SOLNOTECScale();
        /// <summary>Level as a fraction, 0..1.</summary>
        public double I { get; set; }
        public bool isDimmable { get; set; }
        public abstract void setOn();
        public abstract void setOff();
        public abstract void setI();
    }

    public enum SOLNOTECCoverCat { shade, blind }
    public enum SOLNOTECMoveState { open, closed, transitioning }

    public abstract class SOLNOTECCoverDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
        public bool hasStop { get; set; }
        public bool hasTransition { get; set; }
        public bool hasPosition { get; set; }
        /// <summary>Closed fraction, 0..1.</summary>
        public double position { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public abstract void setOpen();
        public abstract void setClose();
        public abstract void setStop();
        public abstract void setPosition(double value);
    }

    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public bool hasCurrent { get; set; }
        /// <summary>Index of the current entry, -1 for none.</summary>
        public int current { get; set; } = -1;
        public abstract void setPress(int index, string[] values);
    }

    /// <summary>
    /// Callbacks a driver reports through to its host, and the console and testing state it runs with.
    /// </summary>
    public abstract class SOLNOTECConsoleActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onEnd;
        public Action onBegin;
        public string Address { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isTesting { get; private set; }

        public void setTesting(bool testing) => isTesting = testing;

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            wireConsole(console);
        }

        /// <summary>Passes the console on to the parts the driver holds.</summary>
        protected virtual void wireConsole(Action<string> console) { }

        /// <summary>Devices that the console lists.</summary>
        protected virtual IEnumerable<SOLNOTECBaseDevice> consoleDevices => new SOLNOTECBaseDevice[0];

        /// <summary>Drops every host callback so nothing is reported after disposal.</summary>
        public virtual void Dispose()
        {
            onAdd = onUpdate = null;
            onEnd = onBegin = onInvalidIP = null;
            onError = null;
        }
    }
}
