/*
 * Drives the driver's Platform end to end against an in-process FakeHub on a loopback port. Each
 * test applies the TCP configuration step and then, through linked, waits until pairing and the
 * first poll are done. It then pushes hub events, calls paired objects, and checks device state or
 * the commands the hub logged. It also covers configuration errors, scene levels, licence
 * hold-back, the interlock list, and creating paired objects by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Rako.Platform;
using Xunit;

public class DriverTests
{
    // The listing row puts the extended type "keypad" at field 6, which moves the load number to field 4.
    // The Louvre is fully closed before the driver links, which only the link's poll rows tell it.
    private static readonly string[] hubData =
    {
        "hub,00:11:22:33:44:55,2.4.0", "room,1,Kitchen,Lighting", "load,1,1,Pendant,keypad,255,170,85,0",
        "room,2,Lounge,Blind", "load,2,1,Curtain,Blind", "room,3,Study,Vertical", "load,3,1,Louvre,Blind", "level,3,1,255",
        "listing,1,Kitchen,Lighting,x,3,Spot,keypad,200",
    };

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 s, then asserts, so a condition that never holds
    /// fails the test rather than hanging.
    /// </summary>
    private static void waitFor(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>Starts a fake hub, then a platform that the host's configuration points at it.</summary>
    private static void run(string[] data, string host, bool listen, Action<FakeHub, Platform, ConfigurationItemErrors> test)
    {
        // Port 0 lets the hub take a free port; stopping it when listen is false leaves a port
        // where no hub answers.
        var hub = new FakeHub(data);
        var port = hub.Start(0);
        if (!listen)
            hub.Stop();
        var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        try
        {
            // The port is passed as text, like the host; the errors the step returns are handed to
            // the test.
            var errors = platform.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, CPLLCSDKPlatform.cTcpStep,
                new Dictionary<string, DriverEntityValue?>
                {
                    [Strings.Rako.MyHostname] = new DriverEntityValue(host),
                    [Strings.Rako.MyPort] = new DriverEntityValue(port.ToString()),
                });
            test(hub, platform, errors);
        }
        finally
        {
            platform.Dispose();
            hub.Stop();
        }
    }

    /// <summary>
    /// Device ids are ":room" for a room and ":room/load" for a load.
    /// </summary>
    private static SOLNOTECBaseDevice device(Platform platform, string id) => platform.pairedDevices[id].Device;

    /// <summary>Runs once every device is paired and the first poll has reached the last load.</summary>
    private static void linked(Action<FakeHub, Platform> test) => run(hubData, "127.0.0.1", true, (hub, platform, errors) =>
    {
        // Seven is three rooms plus four loads: Pendant, Spot, Curtain and Louvre.
        waitFor(() => platform.pairedDevices.Count == 7);
        // The Louvre is the last load in the poll, so its availability shows the whole first poll
        // arrived.
        waitFor(() => device(platform, ":3/1").isAvailable);
        test(hub, platform);
    });

    /// <summary>
    /// Waits until the hub has logged the exact command text.
    /// </summary>
    private static void sent(FakeHub hub, string command) => waitFor(() => { lock (hub.Received) return hub.Received.Contains(command); });

    [Fact]
    public void LinkPairsLightsShadesAndRooms() => linked((hub, platform) =>
    {
        var paired = platform.pairedDevices;
        // Ordinal order keeps ":1" before ":1/1"; ":1/3" comes only from the extra listing row.
        Assert.Equal(new[] { ":1", ":1/1", ":1/3", ":2", ":2/1", ":3", ":3/1" }, paired.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.IsType<CPLLCSDKPairedLight>(paired[":1/3"]);
        Assert.IsType<CPLLCSDKPairedShade>(paired[":3/1"]);
        Assert.IsType<CPLLCSDKPairedButtonList>(paired[":2"]);
        // The device name joins the room name and the load name with a hyphen.
        Assert.Equal("Kitchen-Spot", paired[":1/3"].Device.Name);
    });

    [Fact]
    public void HubEventsAndPollRowsUpdateDevices() => linked((hub, platform) =>
    {
        // The Louvre's level of 255 shows up as closed.
        waitFor(() => ((SOLNOTECCoverDevice)device(platform, ":3/1")).state == SOLNOTECMoveState.closed);
        Assert.False(device(platform, ":1/1").isOn);
        hub.Push("GRPLEVEVENT,1,1,SET-IMMED,255");
        waitFor(() => device(platform, ":1/1").isOn);
        // The GRPOFLCEVENT form is handled like GRPLEVEVENT; 255 on the Curtain means closed.
        hub.Push("GRPOFLCEVENT,2,1,SET-IMMED,255");
        waitFor(() => ((SOLNOTECCoverDevice)device(platform, ":2/1")).state == SOLNOTECMoveState.closed);
    });

    [Fact]
    public void CommandsReachTheHub() => linked((hub, platform) =>
    {
        var light = (CPLLCSDKPairedLight)platform.pairedDevices[":1/1"];
        light.On();
        sent(hub, "SET DEVICE,1,1,LEVEL 255");
        light.Off();
        sent(hub, "SET DEVICE,1,1,LEVEL 0");
        ((CPLLCSDKPairedShade)platform.pairedDevices[":2/1"]).Close();
        // The hub sets a blind to 255 on scene 4 and pushes the event back, which is what makes
        // the state closed.
        sent(hub, "SET DEVICE,2,1,SCENE 4");
        waitFor(() => ((SOLNOTECCoverDevice)device(platform, ":2/1")).state == SOLNOTECMoveState.closed);
        ((CPLLCSDKPairedShade)platform.pairedDevices[":3/1"]).Position(0.3);
        // 0.3 of 255 is 76.5, and the hub is expected to receive 76.
        sent(hub, "SET DEVICE,3,1,LEVEL 76");
        ((CPLLCSDKPairedButtonList)platform.pairedDevices[":1"]).Press(2);
        // A room press sends the scene for load 0, the whole room.
        sent(hub, "SET DEVICE,1,0,SCENE 2");
        // An expired licence holds the light's commands back; the later one shows the earlier never went.
        lock (hub.Received) hub.Received.Clear();
        light.onLicenseStateChanged(false);
        light.On();
        light.onLicenseStateChanged(true);
        light.Off();
        sent(hub, "SET DEVICE,1,1,LEVEL 0");
        lock (hub.Received) Assert.DoesNotContain("SET DEVICE,1,1,LEVEL 255", hub.Received);
    });

    [Fact]
    public void RoomSceneFromHubReachesPairedList() => linked((hub, platform) =>
    {
        var list = (CPLLCSDKPairedButtonList)platform.pairedDevices[":1"];
        // A room scene event for load 0 is expected to set the paired list's pressed value.
        hub.Push("GRPOFLCEVENT,1,0,SET-LEVELS,3");
        waitFor(() => list.pressed == 3);
    });

    [Fact]
    public void SceneLevelsComeFromTheSceneNumber() => linked((hub, platform) =>
    {
        // Pendant levels are 255,170,85,0 and Spot's is 200 for scene 1 only.
        hub.Push("GRPLEVEVENT,1,0,SET-LEVELS,3");
        // Scene 3 gives the Pendant its third level, 85, so it turns on.
        waitFor(() => device(platform, ":1/1").isOn);
        // Scene 17 has no level in the Pendant's list; the test expects it to stay on.
        hub.Push("GRPLEVEVENT,1,0,SET-LEVELS,17");
        hub.Push("GRPLEVEVENT,1,0,SET-LEVELS,1");
        waitFor(() => device(platform, ":1/3").isOn);
        Assert.True(device(platform, ":1/1").isOn);
        // Scene 4 is 0 for the Pendant, and the Spot, listed only for scene 1, is expected off as
        // well.
        hub.Push("GRPLEVEVENT,1,0,SET-LEVELS,4");
        waitFor(() => !device(platform, ":1/1").isOn && !device(platform, ":1/3").isOn);
    });

    [Fact]
    public void HubCheckFailuresAreReported()
    {
        // With the listener stopped, the error is keyed on the hostname item.
        run(hubData, "127.0.0.1", false, (hub, platform, errors) =>
            Assert.Contains(errors, e => e.Key == Strings.Rako.MyHostname && e.Value.StartsWith("No hub answered at 127.0.0.1:")));
        // A subscription reply that begins with CSLSUBRESP is expected to report the hub as not
        // loaded.
        run(hubData.Append("subscription,CSLSUBRESP,GRPSUBRESP").ToArray(), "127.0.0.1", true, (hub, platform, errors) =>
            Assert.Contains(errors, e => e.Value == string.Format(Strings.Rako.HubNotLoaded, "127.0.0.1")));
        // An empty host gives no error and pairs nothing, even after a second.
        run(hubData, "", true, (hub, platform, errors) =>
        {
            Thread.Sleep(1000);
            Assert.True(errors == null || !errors.Any());
            Assert.Empty(platform.pairedDevices);
        });
    }

    [Fact]
    public void InterlockListAndPairedObjects() => linked((hub, platform) =>
    {
        var pairedList = (CPLLCSDKPairedButtonList)platform.pairedDevices[":1"];
        var interlock = new CPLLCSDKDeviceListInterlock(pairedList, (SOLNOTECListButtonsDevice)pairedList.Device, "scene");
        interlock.RetrieveAttributes();
        interlock.establishActions();
        interlock.establishEvents();
        interlock.setItems(new List<string[]> { new[] { "Off" }, new[] { "Scene 1" } });
        interlock.setMode("Scene 1");
        Assert.Equal("Scene 1", interlock.Current);
        // A mode not among the items clears Current to an empty string.
        interlock.setMode("Party");
        Assert.Equal("", interlock.Current);
        // The type is found by name and built with the platform, the device and the flag, in that
        // order.
        var made = Assert.IsType<SOLNOTEC.SDK.Platform.Paired.Given>(PlatformPair.CreatePairedObject("Given", platform, pairedList.Device, true));
        Assert.Equal(new object[] { platform, pairedList.Device, true }, made.values);
        // A name with no matching type gives null.
        Assert.Null(PlatformPair.CreatePairedObject("Nothing", platform, pairedList.Device));
    });
}

namespace SOLNOTEC.SDK.Platform.Paired
{
    /// <summary>A paired type that PlatformPair finds by name; it keeps what it was made with.</summary>
    public class Given
    {
        public readonly object[] values;

        public Given(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing) => values = new object[] { owner, device, testing };
    }
}
