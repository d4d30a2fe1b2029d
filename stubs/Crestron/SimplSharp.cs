// Stand-in for the Crestron SDK (Crestron.SimplSharp): the members the Janus code calls, doing their
// work on .NET so the library runs on a plain machine. Not the vendor's code.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp
{
	public enum eDevicePlatform { Appliance, Server }

	public static class CrestronConsole
	{
		public static void PrintLine(string format, params object[] args)
		{
			Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		/// <summary>Answers "IPCONFIG" with an "IP Address" line for each of this machine's own IPv4 addresses.</summary>
		public static bool SendControlSystemCommand(string cmd, ref string response)
		{
			// Only IPCONFIG is answered, with this machine's IPv4 addresses and loopback listed
			// last. Any other command gets "Bad or Incomplete Command" and false, whereas on a
			// processor the console runs the command and returns its output.
			if (!cmd.Trim().Equals("IPCONFIG", StringComparison.OrdinalIgnoreCase)) { response = "Bad or Incomplete Command"; return false; }
			var sb = new StringBuilder();
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback))
				foreach (var a in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
					sb.AppendLine("IP Address ..................... : " + a.Address);
			response = sb.ToString();
			return true;
		}
	}

	public static class CrestronEnvironment
	{
		/// <summary>
		/// A settable value defaulting to Appliance, where the SDK reports the platform the program
		/// actually runs on.
		/// </summary>
		public static eDevicePlatform DevicePlatform { get; set; } = eDevicePlatform.Appliance;
	}

	public static class InitialParametersClass
	{
		/// <summary>
		/// A settable value defaulting to 1, where the SDK gives the program slot the program was
		/// loaded into.
		/// </summary>
		public static uint ApplicationNumber { get; set; } = 1;
	}

	public static class CrestronEthernetHelper
	{
		public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

		/// <summary>The MAC address (colon-separated, lower case) of this machine's first real adapter.</summary>
		public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
		{
			var nic = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
				.OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up).Skip(adapterId).FirstOrDefault();
			return nic == null ? "00:00:00:00:00:00" : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
		}
	}

	public class IPAddress : System.Net.IPAddress
	{
		public IPAddress(byte[] address) : base(address) { }
		public static new IPAddress Parse(string ip) { return new IPAddress(System.Net.IPAddress.Parse(ip).GetAddressBytes()); }
	}

	public class SimplSharpString
	{
		private readonly string _value;
		public SimplSharpString(string value) { _value = value ?? ""; }
		public static implicit operator SimplSharpString(string value) { return new SimplSharpString(value); }
		public override string ToString() { return _value; }
	}

	public class CCriticalSection : IDisposable
	{
		private readonly object _lock = new object();
		public void Enter() { Monitor.Enter(_lock); }
		public void Leave() { Monitor.Exit(_lock); }
		public void Dispose() { }
	}

	public class Stopwatch
	{
		private readonly System.Diagnostics.Stopwatch _watch = new System.Diagnostics.Stopwatch();
		public static Stopwatch StartNew() { var s = new Stopwatch(); s.Start(); return s; }
		public void Start() { _watch.Start(); }
		public void Stop() { _watch.Stop(); }
		public long ElapsedMilliseconds { get { return _watch.ElapsedMilliseconds; } }
	}
}
