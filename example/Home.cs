// Crestron Home's part for the mix inputs drivers: creates the chosen driver's gateway, calls its
// Initialize, prints each paired device added and each commit, and turns typed lines into host calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Janus.Crestron.CALLAVIA.NANONXAMP_MixInputs;
using Janus.Crestron.Integra.DSP_MixInputs;

static class Home
{
	/// <summary>
	/// Returns 2 for an unknown driver name before any gateway is created. Otherwise it returns 0
	/// once stdin closes or quit is typed, and the gateway is disposed just before that.
	/// </summary>
	public static int Run(string driver, string ip, int port)
	{
		AGateway gateway;
		if (driver == "integra") { var g = new Gateway_Integra_DSP_MixInputs_IP(); g.Initialize(IPAddress.Parse(ip), port); gateway = g; }
		else if (driver == "callavia") { var g = new Gateway_CALLAVIA_NANONXAMP_MixInputs_IP(); g.Initialize(IPAddress.Parse(ip), port); gateway = g; }
		else { Console.Error.WriteLine("home: driver is integra or callavia"); return 2; }

		var protocol = gateway.Protocol;
		// The handler below is both attached to PairedDeviceAdded and called by hand for the
		// devices already listed. A device could reach it both ways, and HashSet.Add returns false
		// for an Id seen before, so the device is printed and hooked only once.
		var shown = new HashSet<string>();
		EventHandler<GatewayPairedDeviceInformation> added = (s, info) =>
		{
			lock (shown) if (!shown.Add(info.Id)) return;
			Console.WriteLine("Paired device added: {0} \"{1}\"", info.Id, info.Name);
			// Each device gets its own last dictionary, so Changes compares a commit only with
			// that device's previous commit, and its first commit prints every property.
			var device = (AExtensionDevice)protocol.GetPairedDevice(info.Id);
			var last = new Dictionary<string, string>();
			device.Committed += (d, e) => Console.WriteLine("Commit {0} #{1}: {2}", info.Id, device.CommitCount, Changes(device, last));
		};
		protocol.PairedDeviceAdded += added;
		// Replays the devices that were paired before the handler was attached, because the event
		// fires only for devices added later.
		foreach (GatewayPairedDeviceInformation info in protocol.Devices) added(protocol, info);

		Console.WriteLine("Type: devices | show <id> | set <id> <property> <value> | command <id> <name> [parameters] | quit");
		string line;
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
		{
			// RemoveEmptyEntries makes runs of spaces act as one separator. A set value therefore
			// cannot contain a space, because set needs exactly four words.
			var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0) continue;
			if (w[0] == "devices")
			{
				foreach (GatewayPairedDeviceInformation info in protocol.Devices)
				{
					var d = (AExtensionDevice)protocol.GetPairedDevice(info.Id);
					Console.WriteLine("{0} \"{1}\" connected={2} commits={3}", info.Id, info.Name, d.Connected, d.CommitCount);
				}
				continue;
			}
			// Every verb except devices needs a device id as its second word. A paired device that
			// is not an AExtensionDevice is reported as missing too, because the as cast gives
			// null.
			var device = w.Length > 1 ? protocol.GetPairedDevice(w[1]) as AExtensionDevice : null;
			if (device == null) { Console.WriteLine("No device {0}", w.Length > 1 ? w[1] : "given"); continue; }
			// A known verb with the wrong word count falls through to Unknown line.
			if (w[0] == "show" && w.Length == 2)
				foreach (var p in device.Properties) Console.WriteLine("{0} = {1}", p.Key, p.Value);
			else if (w[0] == "set" && w.Length == 4)
				Console.WriteLine("set -> {0}", Set(device, w[2], w[3]));
			else if (w[0] == "command" && w.Length >= 3)
				Console.WriteLine("command -> {0}", device.ExecuteCommand(w[2], w.Skip(3).ToArray()));
			else
				Console.WriteLine("Unknown line: {0}", line);
		}
		gateway.Dispose();
		return 0;
	}

	/// <summary>The property values that differ from the last commit's (all of them the first time).</summary>
	static string Changes(AExtensionDevice device, Dictionary<string, string> last)
	{
		// The lock keeps two overlapping Committed events for one device from updating last at the
		// same time.
		lock (last)
		{
			// Compares values by their ToString text. For example, if last holds Gain=-40 and the
			// device now has Gain -30 and an unchanged Mute, the result is "Gain=-30", and last is
			// updated so the next commit compares against -30.
			var changed = device.Properties.Where(p => !last.ContainsKey(p.Key) || last[p.Key] != p.Value.ToString()).ToList();
			foreach (var p in changed) last[p.Key] = p.Value.ToString();
			return changed.Count == 0 ? "(no change)" : string.Join(", ", changed.Select(p => p.Key + "=" + p.Value));
		}
	}

	/// <summary>Sets the property with the value's type taken from the property (string if the device has no such property).</summary>
	static object Set(AExtensionDevice device, string key, string text)
	{
		PropertyValue property;
		// The type comes from the generic argument of the stored PropertyValue. For a
		// PropertyValue<int>, the text "5" becomes the int 5. An unknown key uses string, so the
		// text is passed unchanged.
		var type = device.Properties.TryGetValue(key, out property) && property.GetType().IsGenericType ? property.GetType().GetGenericArguments()[0] : typeof(string);
		// Single picks the one public two-parameter SetPropertyValue overload and closes it over
		// the type chosen above. Single throws if no such overload exists or if several do.
		var set = typeof(AExtensionDevice).GetMethods().Single(m => m.Name == "SetPropertyValue" && m.GetParameters().Length == 2).MakeGenericMethod(type);
		return set.Invoke(device, new[] { key, Convert.ChangeType(text, type) });
	}
}
