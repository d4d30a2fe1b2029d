/*
 * Gateway that sets up its connection for an extension type T: Initialize creates a transport,
 * builds a PlatformProtocol from it, the gateway's Id and the given address and port, stores that
 * as Protocol and then initialises it for T.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Exceptions;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Transports.Gateway;
using Crestron.RAD.Common.ExtensionProcessing;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceSupport.ExtensionDevice;

using SimplSharpFramework;
using Crestron.SimplSharpPro.CrestronThread;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Crestron.SimplSharpPro;
using Janus.Crestron.Blaze;
using Janus.Crestron.Blaze.PowerZone;

namespace PlatformSolution
{
		public class Platform : Crestron.RAD.DeviceTypes.Gateway.AGateway
	{
		public Platform()
		{
		}
		
		public void Initialize<T>(Crestron.SimplSharp.IPAddress ipAddress, int port) where T: ExtensionSolution.Extension
		{
			ConnectionTransport = new Janus.Crestron.Blaze.PowerZone.GenericTransport();
			// The port is cast to ushort without a check, so values above 65535 wrap; for example
			// 65536 becomes 0.
			var protocol = new PlatformProtocol(ConnectionTransport, Id, ipAddress, (ushort)port);
			Protocol = protocol;
			// Protocol is assigned before its own initialisation runs, so the gateway already
			// holds it during that step.
			protocol.Initialize<T>();
		}
	}
}
