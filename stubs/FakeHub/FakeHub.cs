/*
 * Stand-in for the lighting hub device: a line-based TCP server on 127.0.0.1 that answers the
 * driver's commands from a plain data file of rooms, loads and scene levels, keeps the levels the
 * commands set, and pushes level events to subscribed connections. Lines typed on its console are
 * pushed to subscribed connections as they are.
 * Start: dotnet run --project stubs/FakeHub -- <port> [data file, default stubs/FakeHub/hub.txt]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class FakeHub
{
	private class Room { public int id; public string name, type, mode; public int scene; }
	private class Load { public int room, load; public string name, devType; public int[] levels; public int level; }

	private readonly List<Room> rooms = new List<Room>();
	private readonly List<Load> loads = new List<Load>();
	private readonly List<StreamWriter> subscribers = new List<StreamWriter>();
	private readonly object gate = new object();
	private string mac = "", version = "";
	private string[] subscription = { "GRPSUBRESP" };
	private readonly List<string> listing = new List<string>();
	private TcpListener listener;

	/// <summary>Every command received, in order.</summary>
	public readonly List<string> Received = new List<string>();

	public FakeHub(IEnumerable<string> data)
	{
		foreach (var line in data.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
		{
			var f = line.Split(',').Select(s => s.Trim()).ToArray();
			switch (f[0])
			{
				case "hub": mac = f[1]; version = f[2]; break;
				case "subscription": subscription = f.Skip(1).ToArray(); break;
				case "listing": listing.Add(line.Substring(line.IndexOf(',') + 1)); break;
				case "room": rooms.Add(new Room { id = int.Parse(f[1]), name = f[2], type = f[3], mode = f.Length > 4 ? f[4] : "" }); break;
				case "load":
					loads.Add(new Load { room = int.Parse(f[1]), load = int.Parse(f[2]), name = f[3], devType = f[4], levels = f.Skip(5).Select(int.Parse).ToArray() });
					break;
				case "level": loads.Single(l => l.room == int.Parse(f[1]) && l.load == int.Parse(f[2])).level = int.Parse(f[3]); break;
			}
		}
	}

	public static void Main(string[] args)
	{
		var hub = new FakeHub(File.ReadAllLines(args.Length > 1 ? args[1] : "stubs/FakeHub/hub.txt"));
		var port = hub.Start(args.Length > 0 ? int.Parse(args[0]) : 9762);
		Console.WriteLine("fake hub listening on 127.0.0.1:" + port);
		string typed;
		while ((typed = Console.ReadLine()) != null)
			if (typed.Trim().Length > 0)
				hub.Push(typed.Trim());
		hub.Stop();
	}

	/// <summary>Port 0 takes a free port; the port listened on is returned.</summary>
	public int Start(int port)
	{
		listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		new Thread(accept) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	public void Stop() => listener.Stop();

	/// <summary>Sends a line to every subscribed connection.</summary>
	public void Push(string line)
	{
		Console.WriteLine("-> " + line);
		lock (gate)
			foreach (var s in subscribers.ToList())
				try { s.Write(line + "\r\n"); } catch (IOException) { subscribers.Remove(s); }
	}

	private void accept()
	{
		try
		{
			while (true)
			{
				var client = listener.AcceptTcpClient();
				new Thread(() => serve(client)) { IsBackground = true }.Start();
			}
		}
		catch (SocketException) { }
		catch (ObjectDisposedException) { }
	}

	private void serve(TcpClient client)
	{
		var stream = client.GetStream();
		var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
		var line = new StringBuilder();
		var buf = new byte[1024];
		try
		{
			int n;
			while ((n = stream.Read(buf, 0, buf.Length)) > 0)
				foreach (var c in Encoding.UTF8.GetString(buf, 0, n))
				{
					if (c != '\r' && c != '\n') { line.Append(c); continue; }
					if (line.Length > 0) command(line.ToString().Trim(), writer);
					line.Clear();
				}
		}
		catch (IOException) { }
		catch (ObjectDisposedException) { }
		lock (gate)
			subscribers.Remove(writer);
		client.Close();
	}

	private void command(string cmd, StreamWriter writer)
	{
		Console.WriteLine("<- " + cmd);
		var reply = new List<string>();
		lock (gate)
		{
			Received.Add(cmd);
			bool subscribed = subscribers.Contains(writer);
			if (cmd == "SET SUBSCRIPTION RESTART")
				reply.AddRange(subscription);
			else if (cmd == "SET SUBSCRIPTION ALL")
			{
				reply.AddRange(subscription);
				if (!subscribed) subscribers.Add(writer);
			}
			else if (cmd == "GET HUB MAC")
				reply.Add(string.Join(",", "GRPHUBMAC", 0, 0, 0, mac, version));
			else if (cmd == "GET CONFIGURATION")
			{
				reply.AddRange(rooms.Select(r => string.Join(",", r.id, r.name, r.type, r.mode)));
				reply.Add("GRPCFGEND");
			}
			else if (cmd == "GET DIMMERS,ALL" && !subscribed)
			{
				// The listing: room, room name, room type, load, load name, device type, scene levels.
				reply.AddRange(loads.Select(l =>
				{
					var r = rooms.FirstOrDefault(x => x.id == l.room);
					return string.Join(",", new object[] { l.room, r?.name, r?.type, l.load, l.name, l.devType }.Concat(l.levels.Cast<object>()));
				}));
				reply.AddRange(listing);
				reply.Add("GRPCFGEND");
			}
			else if (cmd == "GET DIMMERS,ALL")
			{
				// The poll: room rows with load 0 and the room's scene, then load rows with the level.
				reply.AddRange(rooms.Select(r => string.Join(",", r.id, 0, r.scene, r.scene, r.scene)));
				reply.AddRange(loads.Select(l => string.Join(",", l.room, l.load, l.level, l.level, l.level)));
				reply.Add("GRPOFLCSUB");
			}
			else if (cmd.StartsWith("SET DEVICE,"))
				setDevice(cmd.Split(','));
		}
		foreach (var r in reply)
			writer.Write(r + "\r\n");
	}

	/// <summary>SET DEVICE,room,load,LEVEL n | SCENE n | FADE_UP | FADE_DOWN | FADE_STOP; load 0 is the whole room.</summary>
	private void setDevice(string[] f)
	{
		if (f.Length < 4 || !int.TryParse(f[1], out var room) || !int.TryParse(f[2], out var load))
			return;
		var what = f[3].Split(' ');
		int.TryParse(what.Length > 1 ? what[1] : "", out var value);
		var targets = loads.Where(l => l.room == room && (load == 0 || l.load == load)).ToList();
		string evt = null;
		switch (what[0])
		{
			case "LEVEL":
				targets.ForEach(l => l.level = value);
				evt = "SET-IMMED," + value;
				break;
			case "SCENE":
				foreach (var l in targets)
					l.level = value == 0 ? 0 : l.devType == "Blind" ? (value == 2 ? 0 : value == 4 ? 255 : l.level)
						: value <= l.levels.Length ? l.levels[value - 1] : l.level;
				foreach (var r in rooms.Where(r => r.id == room && load == 0))
					r.scene = value;
				evt = "SET-LEVELS," + value;
				break;
			// A blind reports how far it is closed, so raising it opens it.
			case "FADE_UP": targets.ForEach(l => l.level = l.devType == "Blind" ? 0 : 255); evt = "SET-IMMED," + (targets.FirstOrDefault()?.level ?? 0); break;
			case "FADE_DOWN": targets.ForEach(l => l.level = l.devType == "Blind" ? 255 : 0); evt = "SET-IMMED," + (targets.FirstOrDefault()?.level ?? 0); break;
			case "FADE_STOP": evt = "SET-IMMED," + (targets.FirstOrDefault()?.level ?? 0); break;
		}
		if (evt != null)
			ThreadPool.QueueUserWorkItem(_ => Push(string.Join(",", "GRPLEVEVENT", room, load, evt)));
	}
}
