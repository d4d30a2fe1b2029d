/*
 * Declares the contracts the comms layer builds on: callbacks for connection changes, raw network
 * bytes, and HTTP replies or errors, plus interfaces for byte transports, HTTP transports, socket
 * clients and server request handlers. A transport raises onConnectionStatusChanged when its link
 * goes up or down and onReceivedFromNetwork with each received block of bytes. HTTP transports
 * instead report parsed responses, or a status code with body. SocketClient adds endpoint details
 * and low-level status, receive and transmit events on top of CommsInterface.
 */
using System;
using System.Collections.Generic;

namespace Janus.Comms
{
	public delegate void ConnectionStatusChangedEventHandler(bool isConnected);

	public delegate void ReceivedFromNetworkEventHandler(byte[] data);
	public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);
	public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

	internal delegate void PrintDebug(string str);
	
	/// <summary>
	/// Internal extension whose SendData takes a message object rather than only a byte array.
	/// </summary>
	internal interface ExtendedCommsInterface : CommsInterface
	{
		void SendData(object msg);
	}

	public interface CommsInterface : IDisposable
	{
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendData(byte[] data);

		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}

	public interface HttpCommsInterface : IDisposable
	{
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendRequest(HTTPReq request, int timeout);
		void AbortRequest(HTTPReq request);
		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromHTTPEventHandler onReceivedFromServer;
		event ErrorFromHTTPEventHandler onReceivedHttpError;
	}

	internal interface SocketClient : CommsInterface
	{
		int Port { get; }
		string RemoteAddress { get; }
		string LocalAddress { get; }

		event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
		event Socket.J_SocketRXEventHandler DataRX;
		event Socket.J_SocketTXEventHandler DataTX;

		void SendDataASync(byte[] theData);

		void ConnectTo(string host, int port, int bufferSize);
		void ConnectTo(string host, int port);
	}

	public interface IServerRequestHandler
	{
		void HandleResponse(System.Net.Sockets.Socket socket, string request);
	}

	public interface HTTPResp
	{
		HTTPReq Request { get; }
		int StatusCode { get; }
		string StatusMessage { get; }
		Dictionary<string, string> Headers { get; }
		byte[] getBytes();
	    string getBody();
	}	
}
