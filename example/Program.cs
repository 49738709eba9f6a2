/*
 * Does the controller host's part: creates the platform, applies the hub's hostname and port,
 * prints each paired device and each update, and passes typed commands to the paired devices:
 *   <device id> on | off | level <0..1>          light
 *   <device id> open | close | stop | position <0..1>   blind
 *   <device id> press <scene>                     room
 *   <device id> licence off | on                  the host's licence state for that device
 * Start: dotnet run --project example -- <hostname> [port]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Rako.Platform;

using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
platform.Paired += (e) => Console.WriteLine("paired  " + e.Device.ID + " " + e.Device);
platform.Updated += (e) => Console.WriteLine("update  " + e.Device.ID + " " + e.Device
	+ (e is CPLLCSDKPairedButtonList list && list.pressed >= 0 ? " pressed at hub: " + list.pressed : ""));

var errors = platform.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, CPLLCSDKPlatform.cTcpStep,
	new Dictionary<string, DriverEntityValue?>
	{
		[Strings.Rako.MyHostname] = new DriverEntityValue(args.Length > 0 ? args[0] : string.Empty),
		[Strings.Rako.MyPort] = new DriverEntityValue(args.Length > 1 ? args[1] : "9762"),
	});
foreach (var error in errors ?? new ConfigurationItemErrors(new Dictionary<string, string>()))
	Console.WriteLine("refused " + error.Key + ": " + error.Value);

string line;
while ((line = Console.ReadLine()) != null)
{
	var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length < 2 || !platform.pairedDevices.TryGetValue(words[0], out var paired))
	{
		Console.WriteLine("unknown device: " + line);
		continue;
	}
	if (words[1] == "licence" && paired is CPLLCSDKPlatformExtension extension && words.Length > 2 && words[2] is "on" or "off")
	{
		extension.onLicenseStateChanged(words[2] == "on");
		continue;
	}
	double value = words.Length > 2 ? double.Parse(words[2], CultureInfo.InvariantCulture) : 0;
	switch ((paired, words[1]))
	{
		case (CPLLCSDKPairedLight light, "on"): light.On(); break;
		case (CPLLCSDKPairedLight light, "off"): light.Off(); break;
		case (CPLLCSDKPairedLight light, "level"): light.Level(value); break;
		case (CPLLCSDKPairedShade shade, "open"): shade.Open(); break;
		case (CPLLCSDKPairedShade shade, "close"): shade.Close(); break;
		case (CPLLCSDKPairedShade shade, "stop"): shade.Stop(); break;
		case (CPLLCSDKPairedShade shade, "position"): shade.Position(value); break;
		case (CPLLCSDKPairedButtonList list, "press"): list.Press((int)value); break;
		default: Console.WriteLine("unknown command: " + line); break;
	}
}
