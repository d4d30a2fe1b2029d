/*
 * Wraps a ClientWebSocket as a CommsInterface that sends and receives binary messages. Initialise,
 * or either ConnectTo overload, only builds the URL. Connect then opens the socket with a
 * Timeout-bound attempt plus a repeating timer that tears down any socket still not open. A
 * successful connect raises a true status and starts a receive loop that rebuilds fragmented
 * messages before raising onReceivedFromNetwork. Teardown goes through _cleanConnection, which
 * nulls _cws so that a later Connect opens a fresh socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Janus.Debug;
using Janus.Timer;

namespace Janus.Comms
{
	class WebSocket : CommsInterface
	{
		const string URL_FORMAT = "{0}://{1}:{2}{3}";

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		readonly Debug.Debug DBG;

		private string _host;
		private int _port;
		private string _url;
		/// <summary>
		/// 50,000,000 ticks of 100 ns each is 5 seconds. This value bounds the connect attempt and
		/// each send, and sets the connect-check timer period.
		/// </summary>
		public TimeSpan Timeout { get; set; } = new TimeSpan(50_000_000);
		private AsyncTimer _connectStateTimer;

		private bool _connected = false;
		private ClientWebSocket _cws = null;
		/// <summary>
		/// Frames of the message being received, kept until EndOfMessage and cleared on each
		/// connect and on teardown.
		/// </summary>
		private List<ArraySegment<byte>> _msgParts = new List<ArraySegment<byte>>();

		public WebSocket()
		{
			DBG = new Debug.Debug(this, true);			
		}

		public void Dispose()
		{
			if (_cws != null)
			{
				_cws.Abort();
			}
			_cleanConnection();
		}

		private void _cleanConnection()
		{
			if (_connectStateTimer != null)
			{
				_connectStateTimer.Stop();
				_connectStateTimer = null;
			}

			if (_cws != null)
			{
				_cws.Dispose();
				_cws = null;
			}
		}

		/// <summary>
		/// Runs every Timeout from Connect onward until _cleanConnection stops it, and does nothing
		/// while the socket is open.
		/// </summary>
		private void _connectStateTimeOut(AsyncTimer firedBy)
		{
			DBG.v($"ws _connectStateTimeOut(): {IsConnected}");
			if (!IsConnected)
			{
				_cleanConnection();
				_updateConnectionStatus(false);
			}
		}

		public bool SSL { get; set; }

		public bool IsConnected
		{
			get { return _cws != null && _cws.State == WebSocketState.Open; }
		}

		public int Port
		{
			get { return _port; }
		}

		public string RemoteAddress
		{
			get { return _host; }
		}

		[Obsolete("LocalAddress is deprecated")]
		public string LocalAddress { get { return ""; } }

		private void _updateConnectionStatus(bool status)
		{
			DBG.d($"_updateConnectionStatus : {status}");
			onConnectionStatusChanged?.Invoke(status);
		}

		public void Initialise(string host, int port, string path)
		{
			DBG.i($"Initialise ip = {host}, Port = {port}, Path={path}");
			if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(path))
			{
				DBG.e($"IP Address or Path Not set");
				return;
			}
			if (port == 0)
			{
				DBG.e($"Port not set");
				return;
			}
			_host = host;
			_port = port;

			_url = string.Format(URL_FORMAT, SSL ? "wss" : "ws", host, port, path);

			DBG.v($"Websocket URL = {_url}");
	   	}

		[Obsolete("This is deprecated, please use Initialise( string host, int port, string path ).")]
		public void Initialise(string host, int port, int bufferSize, string path)
		{
			Initialise(host, port, path);
		}

		/// <summary>
		/// Does nothing while a socket already exists, whether connecting or open. If Initialise
		/// never succeeded, building the Uri throws and is only logged; the timer created below
		/// then cleans up and reports false after Timeout.
		/// </summary>
		public void Connect()
		{
			DBG.d($"Connect Called");

			if (_cws == null)
			{
				_cws = new ClientWebSocket();

				try
				{
					var tokenSource = new CancellationTokenSource();
					tokenSource.CancelAfter(Timeout);


					_msgParts.Clear();

					_cws.ConnectAsync(new Uri(_url), tokenSource.Token)
					.ContinueWith(task =>
					{
						tokenSource.Dispose();

						// Counts as connected only when the task ran to completion without being
						// cancelled by the timeout or faulting.
						_connectCallback(task.IsCompleted && !task.IsCanceled && !task.IsFaulted);
						if (task.Exception != null)
						{
							DBG.w("Connect failed: " + task.Exception);
						}
					});
				}
				catch (Exception ex)
				{
					DBG.e("Failed to initiate connect: " + ex);
				}

				_connectStateTimer = new AsyncTimer($"WebSocket#{GetHashCode()} connect check");
				_connectStateTimer.Callback = _connectStateTimeOut;
				_connectStateTimer.CreateTimerWithRepeat((long)Timeout.TotalMilliseconds, (long)Timeout.TotalMilliseconds);
			}
		}

		/// <summary>
		/// Neither ConnectTo overload connects; Connect must still be called.
		/// </summary>
		public void ConnectTo(string host, int port, int bufferSize, string path)
		{
			Initialise(host, port, path);
		}

		public void ConnectTo(string host, int port, string path)
		{
			Initialise(host, port, path);
		}

		public void Disconnect()
		{
			DBG.d($"WebSocket Disconnect");

			// WebSocketState orders None, Connecting and Open below CloseSent, so a close starts
			// only if none is already under way. Cleanup and the false status follow when the
			// close finishes, whatever its outcome.
			if (_cws != null && _cws.State < WebSocketState.CloseSent)
			{
				_cws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client Disconnected", CancellationToken.None)
				.ContinueWith(task =>
				{
					_cleanConnection();
					_updateConnectionStatus(false);
				});
			}
		}

		/// <summary>
		/// Blocks until the send continuation finishes, at most about Timeout. A send while the
		/// socket is not open is dropped with a log entry.
		/// </summary>
		public void SendData(byte[] theData)
		{
			if (IsConnected)
			{
				DBG.vbin("SendData", theData, "TraceWebSocketComms");
				_sendDataASync(theData, true);
			}
			else
			{
				DBG.d("SendData - Cannot send not connected", "TraceWebSocketComms");
			}
		}

		public void SendDataASync(byte[] theData)
		{
			if (IsConnected)
			{
				DBG.vbin("SendData async ", theData, "TraceWebSocketComms");
				_sendDataASync(theData, false);
			}
			else
			{
				DBG.d("SendData - Cannot send not connected", "TraceWebSocketComms");
			}
		}

		private void _sendDataASync(byte[] theData, bool waitForCompletion)
		{
			try
			{
				var tokenSource = new CancellationTokenSource();
				tokenSource.CancelAfter(Timeout);

				// A faulted or timed-out send tears the connection down through Disconnect.
				var sendTask = _cws.SendAsync(new ArraySegment<byte>(theData), WebSocketMessageType.Binary, true, tokenSource.Token)
				.ContinueWith(task =>
				{					
					DBG.d($"SendCallback complete: {task.IsCompleted} cancelled: {task.IsCanceled} fault: {task.IsFaulted}", "TraceWebSocketComms");

					tokenSource.Dispose();

					try
					{
						if (task.IsFaulted || task.IsCanceled)
						{
							if (task.Exception != null)
							{
								DBG.w("Send failed: " + task.Exception, "TraceWebSocketComms");
							}
							Disconnect();
						}
					}
					catch (Exception ex)
					{
						DBG.w("Send failed: " + ex, "TraceWebSocketComms");
						Debug.Debug.LogException(ex);
					}

				});

				if (waitForCompletion)
				{
					sendTask.Wait();
				}
			}
			catch (Exception ex)
			{
				DBG.w("Start async send failed: " + ex, "TraceWebSocketComms");
			}
		}

		/// <summary>
		/// Keeps one receive outstanding at a time, starting the next only after the previous chunk
		/// is handled. A close frame, fault or cancellation ends the loop with cleanup and a false
		/// status. An exception while handling a message is logged and the loop continues.
		/// </summary>
		private void _receiveDataASync()
		{
			try
			{
				// A fresh buffer for each receive keeps segments already stored in _msgParts from
				// being overwritten.
				var buffer = new byte[8192];
				_cws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
				.ContinueWith(task =>
				{
					if (task.IsFaulted || task.IsCanceled || task.Result.MessageType == WebSocketMessageType.Close)
					{
						DBG.d($"Disconnecting because faulted: {task.IsFaulted}, cancelled: {task.IsCanceled}, " +
							$"or closed: {!task.IsFaulted && !task.IsCanceled && task.Result.MessageType == WebSocketMessageType.Close}", "TraceWebSocketComms");

						if (task.Exception != null)
						{
							DBG.w("Receive failed: " + task.Exception, "TraceWebSocketComms");
						}

						_msgParts.Clear();
						_cleanConnection();

						_updateConnectionStatus(false);
						return;
					}

					try
					{
						DBG.v("Message chunk received", "TraceWebSocketComms");

						_msgParts.Add(new ArraySegment<byte>(buffer, 0, task.Result.Count));

						// Parts are joined in arrival order. For example, a 20,000-byte message
						// arriving as chunks of 8,192, 8,192 and 3,616 bytes becomes one
						// 20,000-byte array.
						if (task.Result.EndOfMessage)
						{
							IEnumerable<byte> message = null;

							foreach (var msgPart in _msgParts)
							{
								if (message == null)
								{
									message = msgPart;
								}
								else
								{
									message = message.Concat(msgPart);
								}
							}

							byte[] received = message.ToArray();
							_msgParts.Clear();

							DBG.vbin("Complete message received ", received, "TraceWebSocketComms");

							onReceivedFromNetwork?.Invoke(received);
						}
					}
					catch (Exception ex)
					{
						DBG.e("Failed to process network response: " + ex);
					}

					_receiveDataASync();
				});
			}
			catch (Exception ex)
			{
				DBG.e("Failed to initiate async receive: " + ex, "TraceWebSocketComms");
				_cleanConnection();
				_updateConnectionStatus(false);
			}
		}

		private void _connectCallback(bool connected)
		{
			if (connected)
			{
				_updateConnectionStatus(true);
				_receiveDataASync();
			}
			else
			{
				_cleanConnection();
				_updateConnectionStatus(false);
			}
		}
	}
}
