/*
 * Checks that the debug switch follows a flag file named after the driver assembly, and that the
 * UI version text is parsed and compared.
 */
using System;
using SOLNOTEC.Device.Rako;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void DebugSwitchFollowsFlagFile()
    {
        var assembly = typeof(SOLNOTECRako).Assembly;
        var name = assembly.GetName().Name;
        var lines = new System.Collections.Generic.List<string>();
        // The flag file exists before Start, so the switch begins on.
        SOLNOTECFile.WriteAtomic(SOLNOTECLicenseFiles.cDebugFolder, name, string.Empty);
        using var debug = new SOLNOTECDebugSwitch(assembly, "Rako", false);
        debug.Logger.displayMessage = lines.Add;
        try
        {
            debug.Start();
            Assert.True(debug.isOn);
            debug.Log("on");
        }
        finally { SOLNOTECFile.Delete(SOLNOTECLicenseFiles.cDebugFolder, name); }
        // Waits up to 5 s for the switch to notice the file is gone.
        for (int i = 0; i < 50 && debug.isOn; i++) System.Threading.Thread.Sleep(100);
        Assert.False(debug.isOn);
        debug.Log("off");
        // Only the message logged while on reaches displayMessage.
        Assert.Equal(new[] { "on" }, lines);
    }

    [Fact]
    public void UiVersionAndAtLeast()
    {
        // The console command UIVERSION is answered from this variable.
        Environment.SetEnvironmentVariable("CRESTRON_UIVERSION", "SimplSharpPro Version: - 4.3.10 build");
        Assert.Equal("4.3.10 build", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 3));
        Assert.True(SOLNOTECHomeVersion.atLeast(3, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 4));
    }
}
