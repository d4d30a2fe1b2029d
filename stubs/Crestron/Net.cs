// Stand-in for the Crestron SDK (Crestron.SimplSharp.Net.*, CrestronSockets and the namespaces that
// are only imported). Not the vendor's code.
using System;
using System.Net;
using System.Net.Sockets;

namespace Crestron.SimplSharp.Net.Http
{
	public class UrlParser
	{
		private readonly Uri _uri;
		public UrlParser(string url) { _uri = new Uri(new Uri("http://localhost"), url); }
		public string Path { get { return _uri.AbsolutePath; } }
		public override string ToString() { return _uri.ToString(); }
	}
}

namespace Crestron.SimplSharp.Net.Https
{
	/// <summary>Placeholder: the namespace is imported and nothing in it is used.</summary>
	public class NamespacePlaceholder { }
}

namespace Crestron.SimplSharp.CrestronSockets
{
	public enum SocketErrorCodes { SOCKET_OK, SOCKET_INVALID_STATE }

	/// <summary>UDP endpoint that sends to the given address and port, on UdpClient.</summary>
	public class UDPServer : IDisposable
	{
		private UdpClient _client;
		private readonly IPEndPoint _remote;

		public UDPServer(string addressToAcceptFrom, int port, int bufferSize)
		{
			_remote = new IPEndPoint(IPAddress.Parse(addressToAcceptFrom), port);
		}

		/// <summary>Opens the socket on a free local port: the peer on this machine may hold the port itself.</summary>
		public SocketErrorCodes EnableUDPServer()
		{
			if (_client == null) _client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes DisableUDPServer()
		{
			if (_client != null) { _client.Dispose(); _client = null; }
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes SendData(byte[] data, int length)
		{
			if (_client == null) return SocketErrorCodes.SOCKET_INVALID_STATE;
			_client.Send(data, length, _remote);
			return SocketErrorCodes.SOCKET_OK;
		}

		public void Dispose() { DisableUDPServer(); }
	}
}

namespace Crestron.SimplSharp.Reflection { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharp.CommunicationHelper { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharpPro { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharpPro.CrestronThread { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharpPro.CrestronSockets { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharpPro.DeviceSupport { public class NamespacePlaceholder { } }
namespace Crestron.SimplSharpPro.Diagnostics { public class NamespacePlaceholder { } }
