using System;
using System.Net.Sockets;
using Janus.Debug;

namespace Janus.Comms {
	/// <summary>
	/// Base for the socket clients. It holds the three events, each guarded by its own Sync lock,
	/// so subscribing to or raising one event never waits on another.
	/// </summary>
	abstract class Socket : IDisposable {
		/// <summary>
		/// Used by the two-argument ConnectTo. It also sizes the receive buffer, so one read
		/// delivers at most 32000 bytes.
		/// </summary>
		public const int DEFAULT_BUFFERSIZE = 32000;

		public enum J_SocketStatus { 
			DISCONNECTED,
			CONNECTING,
			CONNECTED
		}

		// Connect functions. Naturally, these will all give you the same result, 
		// but the paramaters that you need to pass into the function call will be different
		public abstract void ConnectTo (string host, int port, int bufferSize);
		public abstract void ConnectTo (string host, int port);

		// Disconnect just does exactly as it says. 
		// Disconnects the connected endpoint of the socket.
		public abstract void Disconnect ();

		// Synchronous data sending.
		public abstract void SendData (byte[] theData);

		// Asynchronous data sending.
		public abstract void SendDataASync (byte[] theData);

		public delegate void J_SocketStatusChangeEventHandler (Socket j_Socket, J_SocketStatus status);

		public delegate void J_SocketRXEventHandler (Socket j_Socket, byte[] theData);

		public delegate void J_SocketTXEventHandler (Socket j_Socket, int numOfBytes);

		private Utils.Sync J_SocketStatusChangeEventHandler_Lock = new Utils.Sync ();

		private Utils.Sync J_SocketRXEventHandler_Lock = new Utils.Sync ();

		private Utils.Sync J_SocketTXEventHandler_Lock = new Utils.Sync ();

		// Events that you can subscribe to
		// 1) Link
		private event J_SocketStatusChangeEventHandler _SocketStatusChange;
		public event J_SocketStatusChangeEventHandler SocketStatusChange {
			add { try { J_SocketStatusChangeEventHandler_Lock.Lock (); _SocketStatusChange += value; } finally { J_SocketStatusChangeEventHandler_Lock.Unlock (); } }
			remove { try { J_SocketStatusChangeEventHandler_Lock.Lock (); _SocketStatusChange -= value; } finally { J_SocketStatusChangeEventHandler_Lock.Unlock (); } }
		}
		protected void Raise_SocketStatusChange (Socket j_Socket, J_SocketStatus status) {
			// Handlers run while the lock is held. Another thread adding or removing a handler for
			// this event waits until every handler has returned.
			try { J_SocketStatusChangeEventHandler_Lock.Lock (); if (_SocketStatusChange != null) _SocketStatusChange (j_Socket, status); } finally { J_SocketStatusChangeEventHandler_Lock.Unlock (); }
		}

		// 2) Received Data
		private event J_SocketRXEventHandler _DataRX;
		public event J_SocketRXEventHandler DataRX {
			add { try { J_SocketRXEventHandler_Lock.Lock (); _DataRX += value; } finally { J_SocketRXEventHandler_Lock.Unlock (); } }
			remove { try { J_SocketRXEventHandler_Lock.Lock (); _DataRX -= value; } finally { J_SocketRXEventHandler_Lock.Unlock (); } }
		}
		protected void Raise_RX (Socket j_Socket, byte[] theData) {
			// An exception thrown by a handler reaches the caller of Raise_RX after the lock is
			// released.
			try { J_SocketRXEventHandler_Lock.Lock (); if (_DataRX != null) _DataRX (j_Socket, theData); } finally { J_SocketRXEventHandler_Lock.Unlock (); }
		}

		// 3) Packet Sent
		private event J_SocketTXEventHandler _DataTX;
		public event J_SocketTXEventHandler DataTX {
			add { try { J_SocketTXEventHandler_Lock.Lock (); _DataTX += value; } finally { J_SocketTXEventHandler_Lock.Unlock (); } }
			remove { try { J_SocketTXEventHandler_Lock.Lock (); _DataTX -= value; } finally { J_SocketTXEventHandler_Lock.Unlock (); } }
		}
		protected void Raise_TX (Socket j_Socket, int numOfBytes) {
			try { J_SocketTXEventHandler_Lock.Lock (); if (_DataTX != null) _DataTX (j_Socket, numOfBytes); } finally { J_SocketTXEventHandler_Lock.Unlock (); }
		}

		/******************************************************************
		 * 
		 *  Dispose() / Destructor stuffs
		 * 
		 ******************************************************************/
		public void Dispose () {
			Dispose (true);
			GC.SuppressFinalize (this);
		}
		/// <summary>
		/// Dispose pattern implementation
		/// </summary>
		/// <param name="disposing">True if called explictly. False if called by garbage collector</param>
		public virtual void Dispose (bool disposing) {

			// The null check makes a second Dispose do nothing. All three locks are cleared
			// together, so one check covers them. After Dispose, events must not be subscribed to
			// or raised.
			if (disposing && J_SocketStatusChangeEventHandler_Lock != null) {
				J_SocketStatusChangeEventHandler_Lock.Dispose ();
				J_SocketStatusChangeEventHandler_Lock = null;

				J_SocketRXEventHandler_Lock.Dispose ();
				J_SocketRXEventHandler_Lock = null;

				J_SocketTXEventHandler_Lock.Dispose ();
				J_SocketTXEventHandler_Lock = null;
			}
		}
	}
}
