/*
 * Wraps a serial port as a comms link that is opened as soon as it is constructed, using the first
 * port the system lists when no name is given. Incoming data is read as text, turned back into
 * bytes with the shared comms encoding, and passed to both the DataRX event and
 * onReceivedFromNetwork. SendData writes raw bytes to the port. Connect and Disconnect only raise
 * the status event and never touch the port, and IsConnected always reports true.
 */
using Janus.Debug;
using System;
using System.IO.Ports;
using System.Text;

namespace Janus.Comms {
	class J_SerialPort : CommsInterface, IDisposable {
		protected static readonly Debug.Debug DBG = new Debug.Debug (typeof (J_SerialPort).FullName);

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		public delegate void J_SerialPortRXEventHandler (J_SerialPort j_Socket, byte[] theData);

		/// <summary>
		/// Guards subscribe and unsubscribe on DataRX; Dispose disposes it and sets it to null.
		/// </summary>
		private Utils.Sync J_SerialPortRXEventHandler_Lock = new Utils.Sync ();

		// Events that you can subscribe to
		// 1) Received Data
		private event J_SerialPortRXEventHandler _DataRX;
		public event J_SerialPortRXEventHandler DataRX {
			add { try { J_SerialPortRXEventHandler_Lock.Lock (); _DataRX += value; } finally { J_SerialPortRXEventHandler_Lock.Unlock (); } }
			remove { try { J_SerialPortRXEventHandler_Lock.Lock (); _DataRX -= value; } finally { J_SerialPortRXEventHandler_Lock.Unlock (); } }
		}

		/* Private Vars */
		private SerialPort _port;
		/******************************************************************
		 * 
		 * Public Functions
		 *    
		 * 
		 ******************************************************************/

		// Constructor
		public J_SerialPort() : this (null) { }
		/// <summary>
		/// The constructors chain down to the full one, filling in 9600 baud, no parity, 8 data
		/// bits and one stop bit.
		/// </summary>
		public J_SerialPort(string portName) : this (portName, 9600) { }
		public J_SerialPort(string portName, int baudRate) : this (portName, baudRate, Parity.None) { }
		public J_SerialPort(string portName, int baudRate, Parity parity) : this (portName, baudRate, parity, 8) { }
		public J_SerialPort(string portName, int baudRate, Parity parity, int dataBits) : this (portName, baudRate, parity, dataBits, StopBits.One) { }
		public J_SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopbits)
		{
			// With no name given, the first entry from GetPortNames is used; if that list is
			// empty, portName stays null.
			if (portName == null) {
				string[] portNames = SerialPort.GetPortNames ();
				if (portNames.Length > 0) {
					portName = portNames[0];
					DBG.i ("Using port " + portName);
				}
			}
			if (portName == null) {
				DBG.w ("Couldn't find a COM port");
				// Leaves _port null, so SendData sends nothing and Dispose has no port to dispose.
				return;
			}
			_port = new SerialPort (portName, baudRate, parity, dataBits, stopbits);
			_port.DataReceived += OnSerialDataReceived;
			// ReadExisting decodes with this encoding, and dataReceived encodes with the same one
			// to get the bytes back.
			_port.Encoding = Comms.BYTE_ENCODING;
			_port.Open ();
		}

		public void Dispose()
		{
			if (J_SerialPortRXEventHandler_Lock != null) {
				J_SerialPortRXEventHandler_Lock.Dispose ();
				J_SerialPortRXEventHandler_Lock = null;
			}
			if (_port != null) {
				_port.Dispose ();
			}
		}

		/// <summary>
		/// SerialPort raises DataReceived on a thread of its own, so subscribers run off the
		/// caller's thread.
		/// </summary>
		private void OnSerialDataReceived(object o, SerialDataReceivedEventArgs args) {
			SerialPort port = (SerialPort) o;
			string rx = port.ReadExisting ();
			dataReceived (rx);
		}

		private void dataReceived (string rx)
		{
			if (_DataRX != null) {
				// Each event gets its own array from a separate GetBytes call.
				var bytes = Comms.BYTE_ENCODING.GetBytes (rx);
				_DataRX (this, bytes);
			}
			if (onReceivedFromNetwork != null) {
				var bytes = Comms.BYTE_ENCODING.GetBytes (rx);
				onReceivedFromNetwork (bytes);
			}
		}

		/******************************************************************
		 * 
		 *  SEND DATA
		 *  sends the data to the port
		 * 
		 ******************************************************************/
		public void SendData (byte[] msg)
		{
			DBG.d ("Serial send: " + msg.Length.ToString ());

			// No port was found at construction: there is nowhere to send
			if (_port != null) {
				_port.Write(msg, 0, msg.Length);
			}
		}

		public bool IsConnected {
			get { return true; }
		}

		public void Connect ()
		{
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged (true);
			}
		}

		public void Disconnect ()
		{
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged (false);
			}
		}
	}
}
