using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;
using Janus.Comms;

namespace Janus.MessageHandler
{
	/// <summary>
	///     An abstract generic layer to handle asynchronous communication with an
	///     external resource.
	///     Provides a message queue with retry, debug output of all incoming/outgoing data, and connection monitoring.
	///     This class provides the framework for a three dimensional state machine:
	///     1) TCP connection status: connected, unconnected, trying to connect;
	///     2) External server which is being connected to: has/hasn't received application messages or the first response since connection 
	///     3) implemented to monitor a network: receiving/not receiving heartbeats, response to questions - derived defined conditions; 
	///     </summary>
	public abstract class MessageHandlerBase : IDisposable
	{
		protected readonly Janus.Debug.Debug DBG;

		private static readonly TimeSpan CONNECT_STATE_TIMEOUT = TimeSpan.FromMinutes(1);

		//Connection states
		public const int NOT_CONNECTED = 0;
		public const int CREATING_CONNECTION = 1;
		public const int CONNECTED = 2;
		public const int FIRST_DERIVED_CONNECTION_STATE = 3;
		public const int OPERATIONAL = 32767; //last state defined by connection policy

		// Additional internal states allowed by confirmConnectionState
		public const int OPERATIONAL_CONFIRMED = 32768; //third state confirmed operational

		/// <summary>  
		///  Do not use: for MessageItem.TimeOut only   
		/// wait for next message - restore currentMessage - as if nothing had been sent
		/// </summary>
		public const int EXPECT_NO_RESPONSE = -2;

		private bool _disposed;

		private bool _commsOpen = false;
		private int _connectState = NOT_CONNECTED;

		protected int CONNECTION_TIMEOUT = 30000;
		protected int CONNECTION_RETRY = 0;
		protected int PING_TIME_PERIOD = 30000;
		protected int DELAY_BETWEEN_MESSAGES = 0;
		protected int DEFERRED_CONNECT_TIME = 3000;
		AsyncTimer _delayBetweenMessagesTimer;

		protected System.Text.Encoding ENCODING = System.Text.Encoding.UTF8;
		protected System.Text.Encoding BYTE_ENCODING = System.Text.Encoding.GetEncoding(28591); // ISO 8859-1
		protected internal MessageItem _currentMessage = null;

		/// <summary>
		///  string for debug
		/// </summary> 
		protected internal string _cm()
		{
			return (_currentMessage != null
				? (_currentMessage.Message != null ? _safeMsg(_currentMessage.Message) : "m.null")
				: "null");
		}

		Thread _queueThread;
		bool _queueThreadRunning;

		/// <summary>
		///     A flag indicating if the MessageHandler provides additional diagnostic information about its connection state
		///     and can thus be used to confirm the network is operational, or identify network disconnection more quickly.
		///     It is not an automatic feature of the MessageHandler - derived classes must be written to utilize full features.
		///     When true, the value of connectState also contains:
		///     OPERATIONAL_CONFIRMED - true and intended to mean a more reliable indication of the network;
		///     for example receiving application messages or the first response since last connection - derived defined
		///     </summary>
		protected internal bool _confirmConnectionStatus = false;

		/// <summary>  
		/// Allows the calling plugin to enable confirmConnectionStatus on MessageHandlers which support it
		/// </summary>
		/// <parameter name="confirm">New state for confirmConnectionState</parameter>
		public void SetConfirmConnectionStatus(bool confirm)
		{
			_confirmConnectionStatus = confirm;
		}

		/// <summary>
		/// Fires when a connection attempt has taken too long.
		/// </summary>
		AsyncTimer _connectingFailedTimer;
		private readonly AutoResetEvent _messageQueueEvent = new AutoResetEvent(false);
		List<Action> _messageQueueActions = new List<Action>();

		protected internal List<MessageItem> _lstMessages = new List<MessageItem>();
		protected internal Locker _messagesLock = new Locker("Messages");

		protected internal List<MessageItem> _lstRetry = new List<MessageItem>();

		private AsyncTimer _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
		private AsyncTimer _pingTimer = new AsyncTimer("PingTimer");
		private AsyncTimer _queueTimer = new AsyncTimer("QueueTimeOut");

		protected int _inCallback;

		DateTime _lastConnectStateChange = DateTime.Now;

		/// <summary>
		///     Implement in derived classes to send a message to the external resource/machine/network.
		/// </summary>
		protected abstract void SendToNetwork(MessageItem msg);

		/// <summary>
		///     Implement in derived classes to connect to the external resource/machine/network.
		/// </summary>
		protected abstract void _connect();

		/// <summary>
		///     Implement in derived classes to disconnect from the external resource/machine/network.
		/// </summary>
		protected abstract void _disconnect();

		/// <summary>
		///     Monitor for change in both network connection and application level connectivity to external
		///     resource.
		/// </summary>
		public event ConnectStateChangedEventHandler onConnectStateChanged;

		public delegate void ConnectStateChangedEventHandler(int newState, int oldState);

		/// <summary>
		///     Public access to network connection status
		/// </summary>
		protected bool CommsOpen => _commsOpen;

		/// <summary>
		///     Public access to confirmed connection status
		/// </summary>
		protected int ConnectState => _connectState;


		protected MessageHandlerBase()
		{
			DBG = new Janus.Debug.Debug(this, true);
			this.DBG.d("Created message handler");
			Initialize();
		}

		/// <summary>
		/// Initialize MessageHandlerBase and its contained AsyncTimers
		/// </summary>
		public void Initialize()
		{
			this.DBG.d("message handler Initialize");
			this._deferredConnectTimer.Callback = _deferredConnect;
			this._queueTimer.Callback = _onQueueTimeOut;
			this._pingTimer.Callback = _onSendHeartbeat;
		}

		/// <summary>
		///     Start a thread for sending messages, then call readyToSend.
		/// </summary>
		public void OpenComms()
		{
			this.DBG.d("openComms() " + _connectState);
			_commsOpen = true;
			// Any previous loop thread is stopped first, so repeated calls never leave two
			// consumers. readyToSend wakes the new loop, which connects from NOT_CONNECTED.
			_stopQueueThread();
			_queueThread = new Thread(_processQueue);
			_queueThread.IsBackground = true;
			_queueThreadRunning = true;
			_queueThread.Start();
			readyToSend();
		}

		void _processQueue()
		{
			// Single consumer for all queue work, in strict order: posted actions first, then the
			// next message (only when operational and nothing is in flight), then a connect
			// attempt (only while comms are open and no deferred connect is pending). The inner
			// loop keeps going while any branch did work. It waits on the event only when a full
			// pass did nothing.
			while (_queueThreadRunning)
			{
				bool sleep = true;
				_messageQueueEvent.WaitOne();
				while (_queueThreadRunning)
				{
					if (_messageQueueActions.Count > 0)
					{
						Action action;
						using (_messagesLock.Acquire())
						{
							action = _messageQueueActions.First();
							_messageQueueActions.RemoveAt(0);
						}
						action();
						sleep = false;
					}
					else if (_connectState >= OPERATIONAL && _currentMessage == null)
					{
						sleep = !SendNextMessage();
					}
					else if (_commsOpen && !_deferredConnectTimer.Running)
					{
						sleep = !Connect();
					}
					if (sleep)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Runs the action on the queue thread, serialized with sending and connecting.
		/// </summary>
		protected void requestQueueAction(Action action)
		{
			using (_messagesLock.Acquire())
			{
				this._messageQueueActions.Add(action);
			}
			_messageQueueEvent.Set();
		}

		public void CloseComms()
		{
			this.DBG.d("closing connection");
			// The thread is stopped before the queue is cleared, so nothing is sent during
			// teardown. The retry list is already empty, so Disconnect(false) requeues nothing.
			_stopQueueThread();
			if (_commsOpen)
			{
				_commsOpen = false;
				DiscardAllMessages();
				this.DBG.v("Disconnect false 1");
				Disconnect(false);
				_setConnectState(NOT_CONNECTED);
			}
		}

		void _stopQueueThread()
		{
			if (_queueThread != null)
			{
				// The event is set so a waiting loop wakes and sees the flag. Join blocks until it
				// exits, so this must not run on the queue thread.
				_queueThreadRunning = false;
				_messageQueueEvent.Set();
				_queueThread.Join();
				_queueThread = null;
			}
		}

		protected void DiscardAllMessages()
		{
			using (_messagesLock.Acquire())
			{
				this._lstMessages.Clear();
			}
			this._lstRetry.Clear();
			this.DBG.v("DiscardAllMessages _currentMessage " + _cm() + " -> null");
			this._currentMessage = null;
		}

		protected virtual void Reconnect()
		{
			Reconnect(true);
		}

		protected virtual void Reconnect(bool immediate)
		{
			if (_commsOpen)
			{
				this.DBG.v("Disconnect false 2");
				Disconnect(false);
				if (immediate)
				{
					Connect();
				}
				else
				{
					bool keepDisconnected;
					int reconnectAfter;
					OnDisconnected(out keepDisconnected, out reconnectAfter);
					// A non-positive delay from OnDisconnected falls back to
					// DEFERRED_CONNECT_TIME. While that timer runs, the loop does not call
					// Connect.
					reconnectAfter = reconnectAfter > 0 ? reconnectAfter : DEFERRED_CONNECT_TIME;
					_deferredConnectTimer.Start(reconnectAfter);
				}
			}
		}

		/**
		 * Message queue control functions
		 *
		 * Removes all queued messages with the same tag as the provided tag
		 * argument.  Intended for debounce in clients - removeTaggedMessages
		 * every time a message with a tag is queued
		 *
		 * @arg tag     tag of the messages to remove.
		 */
		public void RemoveTaggedBlocks(string tag)
		{
			bool deleteBlock = false;
			using (_messagesLock.Acquire())
			{
				// Matching items are marked by nulling Message rather than removed, so this
				// foreach stays valid; SendNextMessage skips nulled items when it dequeues.
				// Deletion starts only at a matching BLOCKSTART or SINGLE, and from a BLOCKSTART
				// carries through INBLOCK items until a BLOCKEND. Example: [A:START, A:IN, A:END,
				// B:SINGLE] with tag A nulls the first three. A block whose start has already been
				// dequeued has no BLOCKSTART here, so its remaining items are kept and the block
				// finishes. Any non-matching item resets the run.
				foreach (MessageItem mi in this._lstMessages)
				{
					//Each iteration has to assess the last blockTag and decide
					//whether to remove messages with the current blockTag.
					if (mi.Message != null && mi.Tag == tag)
					{
						deleteBlock = deleteBlock || mi.TagBlock == BlockTagsType.BLOCKSTART || mi.TagBlock == BlockTagsType.SINGLE;
						if (deleteBlock)
						{
							this.DBG.v("Queue:removeTaggedBlocks(), removing: { value=" + mi.Message + ", blockState=" + mi.TagBlock + " }");
							mi.Message = null; //Mark for deletion. Skipped when dequeued.
						}
						//Check if BLOCKEND
						deleteBlock = deleteBlock && (mi.TagBlock != BlockTagsType.BLOCKEND && mi.TagBlock != BlockTagsType.NONE && mi.TagBlock != BlockTagsType.SINGLE);
					}
					else
					{
						deleteBlock = false; //Reset start or block delete here
					}
				}
			}
		}

		/**
		 * Message queue control functions
		 *
		 * Adds a sequence of messages as blocks with a common tag value.
		 * @arg blockTag     if null, the messages are queued without block tagging.
		 */
		public void AddMessageSequence(MessageItem[] msgItems, string blockTag)
		{
			if (blockTag != null)
			{
				for (int i = 0; i < msgItems.Length; ++i)
				{
					msgItems[i].Tag = blockTag;
					// A one-element sequence gets BLOCKSTART and no BLOCKEND. The caller's items
					// are modified here, before AddMessage clones them.
					if (i == 0)
					{
						msgItems[i].TagBlock = BlockTagsType.BLOCKSTART;
					}
					else if (i == msgItems.Length - 1)
					{
						msgItems[i].TagBlock = BlockTagsType.BLOCKEND;
					}
					else
					{
						msgItems[i].TagBlock = BlockTagsType.INBLOCK;
					}
				}
			}
			this.DBG.v("Locking queue to add message sequence");
			using (_messagesLock.Acquire())
			{
				// AddMessage and RemoveTaggedBlocks take _messagesLock again while this lock is
				// held.
				foreach (MessageItem mi in msgItems)
				{
					AddMessage(mi);
				}
			}
			this.DBG.v("Unlocked queue after adding message sequence");
		}

		/**
		 * Message queue control functions
		 *
		 * Sorts a message into the message queue
		 *
		 * @arg $msg    a MessageItem. Tag optional.
		 */
		public void AddMessage(MessageItem msgItm)
		{
			if (msgItm == null || msgItm.Message == null)
			{
				this.DBG.w("AddMessage called with null item!");
				return;
			}
			if (msgItm.TagBlock == BlockTagsType.NONE)
			{
				msgItm.TagBlock = BlockTagsType.SINGLE;
			}
			// Only items that begin a block, or stand alone, clear earlier blocks with the same tag.
			// If INBLOCK or BLOCKEND items did this, they would delete their own sequence's start,
			// queued just before.
			if (msgItm.Tag != null)
			{
				if (msgItm.TagBlock == BlockTagsType.BLOCKSTART || msgItm.TagBlock == BlockTagsType.SINGLE)
				{
					this.DBG.d("Adding: " + msgItm.Message + " and removing all previous with tag: " + msgItm.Tag);
					RemoveTaggedBlocks(msgItm.Tag);
				}
			}
			this.DBG.v("Locking queue to add message");
			using (_messagesLock.Acquire())
			{
				// The queue holds a clone, so later changes to the caller's item do not reach it.
				MessageItem m = (MessageItem)msgItm.Clone();
				m.Priority = msgItm.Priority; // the copy constructor resets Priority to 0
				int priority = m.Priority;
				int pos;
				// Scans from the tail and inserts after the last item whose priority is greater
				// than or equal to the new one. Larger numbers go first and equal priorities keep
				// arrival order. Example: with priorities [5,5,1], adding 5 inserts at index 2 and
				// adding 7 inserts at index 0.
				for (pos = _lstMessages.Count; pos > 0; pos--)
				{
					if (priority <= _lstMessages.ElementAt(pos - 1).Priority)
					{
						break;
					}
				}
				m.markAsQueued();
				_lstMessages.Insert(pos, m);
				this.DBG.d("Message added to queue [" + msgItm.Tag + "] at " + pos + " of " + _lstMessages.Count + ": " + _safeMsg(m.Message));
			}
			this.DBG.v("Unlocked queue after add message");
			this.DBG.d("AddMessage _connectState  " + _connectState + "   _commsOpen " + _commsOpen);
			//size first (the most probable) then age, because of performance issue on comparing two longs
			if (_currentMessage != null && _lstMessages.Count > 0 && _lstMessages.First().getQueueAge() > 120)
			{
				this.DBG.w("Queue has been blocked for 2 minutes. Cancelling wait for response to [" + _currentMessage.Tag + "]: " + _safeMsg(_currentMessage.Message) + " _currentMessage -> null");
				_currentMessage = null;
			}
			readyToSend();
		}

		/// <summary>
		/// At this point, there is no common reason not to send messages, since all the options to check 
		/// are already checked where messages can be received.  Derived classes may override for other scenarios.
		/// </summary>
		protected void readyToSend()
		{
			this.DBG.v("readyToSend");
			_messageQueueEvent.Set();
		}

		/// <summary>
		/// Common code used when executing a callback because a message was received.
		/// Reads the delay property and delays or starts the next message.
		/// </summary>
		/// <param name="name">Name used when logging the callback</param>
		/// <param name="callbackAction">A function containing the callback.</param>
		protected void callback(string name, Action callbackAction)
		{
			callback(name, callbackAction, true);
		}

		/// <summary>
		/// Common code used when executing a callback because a message was received.
		/// Reads the delay property and delays or starts the next message.
		/// </summary>
		/// <param name="name">Name used when logging the callback</param>
		/// <param name="callbackAction">A function containing the callback.</param>
		protected void callback(string name, Action callbackAction, bool sendNext)
		{
			try
			{
				_inCallback++;
				this.DBG.v(String.Format("Starting callback {0}, level {1}", name, _inCallback), "msgSync");
				callbackAction();
			}
			catch (Exception e)
			{
				this.DBG.e("Exception thrown during callback from MessageHandler: " + e);
			}
			finally
			{
				this.DBG.v(String.Format("Completed callback {0}, level {1}, sendNext: {2}", name, _inCallback, sendNext), "msgSync");
				// _inCallback counts nesting depth. The queue is woken only when the outermost
				// callback finishes, so nested callbacks never start a send mid-handler.
				// Exceptions are caught so the count is always decremented.
				if ((--_inCallback) == 0)
				{
					if (sendNext)
						readyToSend();
				}
			}
		}

		/// <summary>  
		///     Common things to do when connecting completes, such as starting the PingTimer.
		///     Invoked from a disparate background thread.
		///     Default implementation sets _connectState = MessageHandlerBase.OPERATIONAL;
		///     Should not be confused with confirmed connection
		///     Derived classes can override to perform other channel credential presentations or prompts
		///     Note: onConnectStateChanged event will be called after _connect() in either case
		/// </summary>
		protected virtual void OnConnected()
		{
			// Only raises the state, so OPERATIONAL_CONFIRMED is not lowered.
			if (_connectState < OPERATIONAL)
			{
				_setConnectState(OPERATIONAL);
			}
			if (PING_TIME_PERIOD > 0)
			{
				_pingTimer.Stop();
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
			}
		}

		/// <summary>  
		///     After disconnecting
		///     Invoked from a disparate background thread.
		///     Default, derived classes can override to return specific behaviors or
		///     inhibit future connections
		/// </summary>
		/// <param name="keepDisconnected">If true Comms will discontinue attempts to connect</param>
		/// <param name="reconnectTime">If > 0 sets the default delay before reconnecting</param>
		protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
		{
			keepDisconnected = false;
			reconnectTime = 0;
		}

		/// <summary>  
		///     Common things to do when pinging.
		///     Invoked from a disparate background thread.
		///     Derived classes can override to take sensible actions.
		/// </summary> 
		protected virtual void OnSendHeartbeat()
		{
			// By default every ping counts as answered and re-arms the ping timer, so missed
			// heartbeats are never detected here.
			HeartbeatReceived();
		}

		/// <summary>  
		/// Method that should be overridden by MessageHandler subclasses.  This should send
		/// the given message to the server.
		/// </summary> 
		protected virtual void OnSendMessageNow(MessageItem msg)
		{
			SendToNetwork(msg);
		}

		/// <summary>
		/// Common to send a message and reset all retries
		/// </summary>
		/// <param name="msg">A MessageItem</param>
		protected void SendImmediateMessage(MessageItem msg)
		{
			//This function does not lock the queue

			this.DBG.v("SendImmediateMessage _currentMessage " + _cm() + " -> " + _safeMsg(msg.Message));
			this.DBG.v("Sending [" + msg.Tag + "]: " + _safeMsg(msg.Message));
			if (_currentMessage != null)
			{
				// The retry list is reset only when the previous message was BLOCKEND, SINGLE or
				// NONE. Otherwise each sent message is appended, so Disconnect can requeue
				// everything sent since that point.
				if (_currentMessage.TagBlock == BlockTagsType.BLOCKEND || _currentMessage.TagBlock == BlockTagsType.SINGLE || _currentMessage.TagBlock == BlockTagsType.NONE)
				{
					_lstRetry.Clear();
				}
			}
			_lstRetry.Add((MessageItem)msg.Clone());       //Saves current message to retry msg queue
			_currentMessage = msg;

			OnSendMessageNow(msg);      //Made for protocol-independent override
		}

		protected void SetConnectState(int connectState)
		{
			this.DBG.d("SetConnectState: " + connectState);
			requestQueueAction(() =>
			{
				_setConnectState(connectState);
			});
		}

		protected void _setConnectState(int connectState)
		{
			this.DBG.d("Action SetConnectState: " + connectState);
			int oldState = _connectState;
			_connectState = connectState;
			_lastConnectStateChange = DateTime.Now;
			if (onConnectStateChanged != null)
			{
				// Raised through callback so a throwing handler is logged, and the queue is woken
				// once the callback depth returns to zero.
				callback("onConnectStateChanged", () =>
				{
					onConnectStateChanged(connectState, oldState);
				});
			}
		}

		protected void HeartbeatReceived()
		{
			this.DBG.v("heartbeatReceived");
			_pingTimer.Stop();
			if (PING_TIME_PERIOD > 0)
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
		}

		/// <summary>  
		///     Derived classses should call this when they have received a valid response to
		///     a query.
		///     This signal can be used as more definitive proof of connectivity - that the network
		///     is operational. 
		/// </summary>
		protected void NetworkResponseReceived()
		{
			this.DBG.v("NetworkResponseReceived");
			// Stopped at once on the caller's thread so the reply is not treated as a timeout.
			// Promotion to OPERATIONAL_CONFIRMED happens only from OPERATIONAL and only when
			// enabled.
			StopQueueTimer();
			requestQueueAction(() =>
			{
				this.DBG.d("Action NetworkResponseReceived");
				if (_confirmConnectionStatus && _connectState == OPERATIONAL)
				{
					_setConnectState(OPERATIONAL_CONFIRMED);
				}
			});
		}

		/// <summary>  
		/// Connection state sequence on client connection request 
		/// true if attempted connection
		/// </summary>
		private bool Connect()
		{
			bool tryConnecting = false;
			this.DBG.v("Connect() " + _connectState);
			// A state between NOT_CONNECTED and OPERATIONAL held for more than
			// CONNECT_STATE_TIMEOUT (one minute) is forced down with Disconnect(true). The
			// NOT_CONNECTED branch below then reconnects in this same call.
			if (_connectState > NOT_CONNECTED && _connectState < OPERATIONAL)
			{
				TimeSpan durationInState = DateTime.Now.Subtract(_lastConnectStateChange);
				if (durationInState.CompareTo(CONNECT_STATE_TIMEOUT) > 0)
				{
					this.DBG.v("Connect() in state " + _connectState + " for too long; resetting");
					Disconnect(true);
				}
			}
			if (_connectState == NOT_CONNECTED)
			{
				this.DBG.d("_connect() _currentMessage " + _cm() + " -> null");
				// A fresh connection starts with nothing in flight, so any kept message must come
				// back through the queue.
				_currentMessage = null;
				_setConnectState(CREATING_CONNECTION);
				_connect();
				// The failure timer is armed only if _connect did not already reach CONNECTED
				// synchronously. Any earlier timer is stopped so only one can fire.
				if (CONNECTION_TIMEOUT > 0 && _connectState < CONNECTED)
				{
					if (_connectingFailedTimer != null)
					{
						_connectingFailedTimer.Stop();
					}
					_connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");
					_connectingFailedTimer.Callback = _onConnectingFailedCallback;
					_connectingFailedTimer.Start(CONNECTION_TIMEOUT);
				}

				tryConnecting = true;
			}
			return tryConnecting;
		}

		private void _onConnectingFailedCallback(AsyncTimer timer)
		{
			this.DBG.v("_onConnectingFailedCallback");
			_connectingFailedTimer = null;
			requestQueueAction(() =>
			{
				this.DBG.d("Action _onConnectingFailedCallback");
				// The state is re-checked on the queue thread because a connection event posted
				// earlier may already have moved it on.
				if (_connectState == CREATING_CONNECTION)
				{
					this.DBG.i("Failed to connect after trying for " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
					Disconnect(false);
					OnConnectionStatusChanged(false);
				}
			});
		}

		protected virtual void Disconnect(bool discardRetryQueue)
		{
			this.DBG.d("Disconnect()");
			if (_connectState > NOT_CONNECTED)
			{
				if (_connectState >= OPERATIONAL && _currentMessage != null)
				{
					// Retried items go back at the front of the queue, in the order they were sent,
					// whatever their priority. This happens only when a message is in flight in an
					// operational state. With discardRetryQueue the items are dropped instead.
					int retryIndex = 0;
					while (_lstRetry.Count > 0) //Evacuate the retry queue back into the message queue
					{
						MessageItem meta = _lstRetry.First(); //Older messages in the retry queue go first
						this.DBG.v(() => "Meta: " + _safeMsg(meta.Message));

						_lstRetry.RemoveAt(0); //Remove the message from the retry queue
						if (!discardRetryQueue)//Maybe we didn't actually confirm the packet was lost...just send it again after connect
						{
							using (_messagesLock.Acquire())
							{
								meta.markAsQueued();
								_lstMessages.Insert(retryIndex++, meta);
							}
						}
					}
				}
				this.DBG.d("comms disconnect");
				_disconnect();
				_setConnectState(NOT_CONNECTED);
				bool keepDisconnected;
				int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);
				StopQueueTimer();
				_deferredConnectTimer.Stop();
				_pingTimer.Stop();
				if (_delayBetweenMessagesTimer != null)
				{ _delayBetweenMessagesTimer.Stop(); _delayBetweenMessagesTimer = null; }
				// Without discard, _currentMessage is kept until the next Connect clears it.
				if (discardRetryQueue)
				{
					this.DBG.v("Disconnect + discardRetryQueue _currentMessage " + _cm() + " -> null");
					_currentMessage = null;
				}
			}
		}

		protected void _onConnectionStatusChanged(bool connected)
		{
			this.DBG.v("OnConnectionStatusChanged(" + connected + ")");
			requestQueueAction(() => OnConnectionStatusChanged(connected));
		}

		protected virtual void OnConnectionStatusChanged(bool connected)
		{
			this.DBG.d("Action OnConnectionStatusChanged(" + connected + ")");
			if (connected) //Connection Event: Switched from Disconnected to Connecting OR Connecting to Connected
			{
				_setConnectState(CONNECTED);
				if (_connectingFailedTimer != null)
				{
					_connectingFailedTimer.Stop();
					_connectingFailedTimer = null;
				}
				_deferredConnectTimer.Stop();
				OnConnected();
			}
			else    //Disconnection Event: Switched from anything to Disconnected
			{
				bool keepDisconnected;
				int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);
				_setConnectState(NOT_CONNECTED);
				this.DBG.d("defer connect? _commsOpen " + _commsOpen + " keepDisconnected " + keepDisconnected);
				// Reconnect is scheduled only while comms are open and OnDisconnected did not ask
				// to stay down.
				if (_commsOpen && !keepDisconnected)
				{
					reconnectTime = reconnectTime > 0 ? reconnectTime : DEFERRED_CONNECT_TIME;
					_deferredConnectTimer.Start(reconnectTime);
				}
			}
		}

		/**
		 * deferred connect timer elapsed - try again
		 */
		void _deferredConnect(AsyncTimer from)
		{
			this.DBG.v("_deferredConnect timeout");
			// Stopping clears Running, so the woken loop is allowed to call Connect.
			_deferredConnectTimer.Stop();
			_messageQueueEvent.Set();
		}

		void _onSendHeartbeat(AsyncTimer firedBy)
		{
			this.DBG.v("_onSendHeartbeat() called");
			_pingTimer.Stop();     //Since SendHeartbeat() might not actually cause a reply, the timer is stopped & restarted by HeartbeatReceived()

			callback("OnSendHeartbeat", () =>
			{
				OnSendHeartbeat();
			});
		}

		/**
		 * delayNextMessage() - call after a response has been received to create
		 * a delay between Messages.
		 *
		 * Sets up a timer to call delayBetweenMessagesTimeOut() after
		 * a fixed interval
		 */
		protected internal bool DelayNextMessage()
		{
			bool delayOccurred = DELAY_BETWEEN_MESSAGES > 0;
			if (delayOccurred)
			{
				// Replaces any running delay. While this timer exists, SendNextMessage refuses to
				// send. Returns false when DELAY_BETWEEN_MESSAGES is 0, so the caller wakes the
				// queue itself.
				if (_delayBetweenMessagesTimer != null)
				{
					_delayBetweenMessagesTimer.Stop();
					_delayBetweenMessagesTimer = null;
				}
				_delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
				_delayBetweenMessagesTimer.Callback = _delayBetweenMessagesTimeOut;
				_delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
			}
			return delayOccurred;
		}

		/// <summary>
		/// sendNextMessage() - dequeue the next message and send it.
		/// If queue is empty call sendNextPoll()
		/// Derived classes may override to handle multiple queues or some scheduling
		/// scenario.
		/// </summary>
		protected internal bool SendNextMessage()
		{
			return SendNextMessage(false);
		}

		/// <param name="immediatePoll">true if poll is to be sent right away</param>
		protected internal bool SendNextMessage(bool immediatePoll)
		{
			bool sentMessages = false;

			if (_delayBetweenMessagesTimer != null)
			{
				this.DBG.d("SendNextMessage() - delaying between Messages");
				return false;
			}

			this.DBG.d(String.Format("SendNextMsg() Number in QUEUE  {0}", _lstMessages.Count));
			// On an empty queue, _currentMessage and the retry list are cleared before polling.
			// sendNext is false so the poll does not re-wake the loop on every pass. The count is
			// re-read afterwards because the poll may have queued messages.
			if (_lstMessages.Count == 0)
			{
				// Not DiscardAllMessages: it would also clear a message added since the count.
				this._lstRetry.Clear();
				this._currentMessage = null;
				StopQueueTimer();
				callback("SendNextPoll", () =>
				{
					SendNextPoll(immediatePoll);
				}, false);
			}

			sentMessages = _lstMessages.Count > 0;
			if (sentMessages)
			{
				MessageItem m = new MessageItem();
				
				this.DBG.v("Locking queue to remove message");
				using (_messagesLock.Acquire())
				{
					while (m.Message == null && _lstMessages.Count > 0)
					{
						m = _lstMessages.First();	//Always take the top message
						_lstMessages.RemoveAt(0);
					}
				}
				this.DBG.v("Unlocked queue, removed message (" + _lstMessages.Count + " remaining) [" + m.Tag + "]: " + _safeMsg(m.Message));

				//If the top message was null, the previous loop exited because of an empty queue.
				if (m.Message == null)
				{
					sentMessages = SendNextMessage();
				}
				else
				{
					SendImmediateMessage(m);
				}
			}
			return sentMessages;
		}

		/// <summary>  
		///     Called when the queue is empty and we're not currently in the middle of responsding to an event (in a callback())
		///     Derived classes can use this to implement polling procedures, plus send any messages which may be
		///     resquired for querying the network (use sendImmediateMessage).
		/// </summary>
		protected virtual void SendNextPoll()
		{
		}

		/// <summary/>
		/// <param name="immediatePoll">true if poll is to be sent right away</param>
		protected virtual void SendNextPoll(bool immediatePoll)
		{
			SendNextPoll();
		}

		void _delayBetweenMessagesTimeOut(AsyncTimer firedBy)
		{
			this.DBG.v("_delayBetweenMessagesTimeOut()");
			if (_delayBetweenMessagesTimer != null)
			{
				_delayBetweenMessagesTimer.Stop();
				_delayBetweenMessagesTimer = null;
			}
			requestQueueAction(() =>
			{
				SendNextMessage();
			});
		}

		protected internal void StartQueueTimer(int timeout, int retry)
		{
			StopQueueTimer();

			// -1 selects CONNECTION_TIMEOUT or CONNECTION_RETRY. A timeout of 0 or less becomes 1
			// so the timer fires almost at once and only paces the queue. Example: (-1, -1) gives
			// a 30000 timeout with 0 retries.
			timeout = timeout != -1 ? timeout : CONNECTION_TIMEOUT;
			retry = retry != -1 ? retry : CONNECTION_RETRY;

			if (timeout > 0)
			{
				this.DBG.v("_startQueueTimer  " + timeout);
			}
			else
			{
				timeout = 1;
				this.DBG.v("_startQueueTimer - to pace ");
			}
			if (_currentMessage != null)
			{
				_currentMessage.Retries = retry;
				this.DBG.v("_startQueueTimer retry num = " + retry);
			}
			this.DBG.d(String.Format("_startQueueTimer  timeout {0} : retry {1}", timeout, retry));
			_queueTimer.Stop();
			_queueTimer.CreateTimer(timeout);
		}

		void _onQueueTimeOut(AsyncTimer firedBy)
		{
			this.DBG.v("QueueTimeOut");
			requestQueueAction(() => QueueTimeOut(firedBy));
		}

		/// <summary>  
		/// Called by queueTimer
		/// </summary> 
		protected virtual void QueueTimeOut(AsyncTimer firedBy)
		{
			MessageItem m = _currentMessage;
			this.DBG.d(String.Format("Action QueueTimeOut timeout _currentMessage {0} : Retries {1}", _cm(), (m == null ? 0 : m.Retries)));
			if (m != null)//Normal operation timeout event processing
			{
				if (m.Retries > 0)
				{
					--(m.Retries);
					Janus.Debug.Debug.MsgRetried();
					OnSendMessageNow(m);  //Derived implementation			
				}
				else
				{
					StopQueueTimer();
					// Retries of -2 ends the wait: the message is cleared and the queue moves on.
					if (m.Retries == EXPECT_NO_RESPONSE) //do not retry! Message is done (no response expected). Continue.
					{
						this.DBG.v("QueueTimeOut, EXPECT_NO_RESPONSE _currentMessage " + _cm() + " -> null");
						_currentMessage = null;
						SendNextMessage();
					}
					else if (m.Retries < 0) //NONSTOP_RETRY==-1 - Used for fixing idle heartbeat hiccup
					{
						SendNextMessage();
					}
					else
					{
						// Retries exhausted: disconnect and reconnect after the OnDisconnected
						// delay or DEFERRED_CONNECT_TIME.
						Janus.Debug.Debug.RetryLimitExceeded();
						Reconnect(false);    // optional: delay for deferred reconnect
					}
				}
			}
			else //Special case: during reconnection
			{
				// No message in flight: send next if operational, otherwise restart the
				// connection.
				if (_connectState >= OPERATIONAL)
				{
					SendNextMessage();
				}
				else
				{
					Reconnect(false);    // optional: delay for deferred reconnect
				}
			}
		}

		protected internal void StopQueueTimer()
		{
			this.DBG.d("Stopping queue timer");
			_queueTimer.Stop();
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected string _safeMsg(object msg)
		{
			if (msg == null) return "";
			string str;
			if (msg.GetType() == typeof(byte[]))
			{
				byte[] bytes = (byte[])msg;
				try
				{
					str = ENCODING.GetString(bytes, 0, bytes.Length);
				}
				catch (Exception e)
				{
					Janus.Debug.Debug.LogException(e);
					str = Janus.Debug.Debug.hexify(bytes);
				}
			}
			else
			{
				str = msg.ToString();
			}
			return DBG.SafeString(str);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this._disposed)
			{
				// The queue thread is joined before the event and lock it uses are disposed.
				_stopQueueThread();
				if (this._messageQueueEvent != null)
				{
					this._messageQueueEvent.Dispose();
				}
				if (this._deferredConnectTimer != null)
				{
					this._deferredConnectTimer.Stop();
					this._deferredConnectTimer.Dispose();
				}
				if (this._delayBetweenMessagesTimer != null)
				{
					this._delayBetweenMessagesTimer.Stop();
					this._delayBetweenMessagesTimer.Dispose();
				}
				if (this._pingTimer != null)
				{
					this._pingTimer.Stop();
					this._pingTimer.Dispose();
				}
				if (this._queueTimer != null)
				{
					this._queueTimer.Stop();
					this._queueTimer.Dispose();
				}
				if (this._connectingFailedTimer != null)
				{
					this._connectingFailedTimer.Stop();
					this._connectingFailedTimer.Dispose();
				}
				if (this._messagesLock != null)
				{
					this._messagesLock.Dispose();
					this._messagesLock = null;
				}
				this._disposed = true;
			}
		}

		#endregion
	}
}
