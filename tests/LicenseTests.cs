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
        SOLNOTECFile.WriteAtomic(SOLNOTECLicenseFiles.cDebugFolder, name, string.Empty);
        try
        {
            using var debug = new SOLNOTECDebugSwitch(assembly, "Rako", false);
            debug.Start();
            Assert.True(debug.isOn);
            Assert.Equal("1.0.0.0", debug.driverVersion);
        }
        finally { SOLNOTECFile.Delete(SOLNOTECLicenseFiles.cDebugFolder, name); }
        using var off = new SOLNOTECDebugSwitch(assembly, "Rako", false);
        off.Start();
        Assert.False(off.isOn);
    }

    [Fact]
    public void UiVersionAndAtLeast()
    {
        Environment.SetEnvironmentVariable("CRESTRON_UIVERSION", "SimplSharpPro Version: - 4.3.10 build");
        Assert.Equal("4.3.10 build", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(4, 3));
        Assert.True(SOLNOTECHomeVersion.atLeast(3, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 4));
    }
}
