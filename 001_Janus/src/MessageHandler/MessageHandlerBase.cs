/*
 * Queues outgoing device messages by priority and runs the connection state machine for a derived
 * network layer that supplies SendToNetwork, _connect and _disconnect. AddMessage inserts copies
 * into a locked list, and readyToSend either sends the head through SendImmediateMessage or starts
 * a connection. The derived class reports back through OnConnectionStatusChanged,
 * NetworkResponseReceived and StartQueueTimer. Timers drive deferred reconnection, the connection
 * timeout, heartbeats, pacing and per-message response timeouts with retries. While user callbacks
 * run, the _inCallback counter holds sending back, and only the outermost callback resumes the
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;

using Janus.Timer;
using Janus.Debug;
using Janus.Utils;

namespace Janus.MessageHandler
{
	public abstract class MessageHandlerBase : IDisposable
	{

		// MAIN CLASS OF DEVICE MESSAGE HANDLING

		// Base message handling code, to be used with a network layer
		// to build up full message handling from comms objects.


		static protected readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandlerBase).FullName);


		// PROPERTY DECLARATIONS

		public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
		/// <summary>
		/// Raised by SetConnectState inside callback(), so exceptions from handlers are logged
		/// rather than thrown, and queued messages may be sent once the handlers return.
		/// </summary>
		public event ConnectStateChangedEventHandler onConnectStateChanged;

		protected bool CommsOpen {
			get { return _commsOpen; }
		}

		protected int ConnectState {
			get { return _connectState; }
		}

		// CONTANTS DECLARATIONS

		public const int NOT_CONNECTED = 0;
		public const int CREATING_CONNECTION = 1;
		public const int CONNECTED = 2;
		/// <summary>
		/// Derived classes can use states from here up to just below OPERATIONAL; readyToSend only
		/// sends at OPERATIONAL or above, so any such state holds the queue.
		/// </summary>
		public const int FIRST_DERIVED_CONNECTION_STATE = 3;
		public const int OPERATIONAL = 32767;
		public const int OPERATIONAL_CONFIRMED = 32768;
		/// <summary>
		/// Used as a retry count: when the queue timer fires for a message carrying this value,
		/// QueueTimeOut drops it and moves on instead of reconnecting.
		/// </summary>
		public const int EXPECT_NO_RESPONSE = -2;


		// VARIABLES DECLARATIONS

		protected int CONNECTION_TIMEOUT    = 30000;
		/// <summary>
		/// Default retry count that StartQueueTimer uses when it is passed -1; with -1, a timeout
		/// makes QueueTimeOut call SendNextMessage rather than reconnect.
		/// </summary>
		protected int CONNECTION_RETRY      = -1;
		/// <summary>
		/// Heartbeat period for the ping timer; 0 or less leaves the ping timer unarmed in
		/// OnConnected and HeartbeatReceived.
		/// </summary>
		protected int PING_TIME_PERIOD      = 30000;
		/// <summary>
		/// Pacing gap; DelayNextMessage only arms its timer when this is above 0.
		/// </summary>
		protected int DELAY_BETWEEN_MESSAGES = 0;
		/// <summary>
		/// Fallback reconnect delay, used whenever OnDisconnected reports a reconnectTime of 0 or
		/// less.
		/// </summary>
		protected int DEFERRED_CONNECT_TIME = 3000;

		/// <summary>
		/// Used by _safeMsg to turn byte[] messages into text for log output.
		/// </summary>
		protected System.Text.Encoding ENCODING = Encoding.UTF8;
		protected System.Text.Encoding BYTE_ENCODING = System.Text.Encoding.GetEncoding(28591);


		/// <summary>
		/// Kept in descending priority order; entries whose Message is null are leftovers of
		/// RemoveTaggedBlocks that SendNextMessage skips.
		/// </summary>
		protected internal List<MessageItem> _lstMessages = new List<MessageItem>();
		protected internal Sync _messagesLock = new Sync();

		/// <summary>
		/// Copies of each message of the block now in flight; Disconnect puts them back at the
		/// front of the queue.
		/// </summary>
		protected internal List<MessageItem> _lstRetry = new List<MessageItem>(); 
		
		/// <summary>
		/// The sent message awaiting its response; while it is set, readyToSend sends nothing else.
		/// </summary>
		protected internal MessageItem _currentMessage;

		protected bool _disposed = false;

		private AsyncTimer _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
		private AsyncTimer _queueTimer = new AsyncTimer("QueueTimeOut");
		private AsyncTimer _pingTimer = new AsyncTimer("PingTimer");
		private AsyncTimer _delayBetweenMessagesTimer;

		/// <summary>
		/// When true, the first NetworkResponseReceived in OPERATIONAL raises the state to
		/// OPERATIONAL_CONFIRMED.
		/// </summary>
		protected internal bool _confirmConnectionStatus;

		/// <summary>
		/// Recreated by each Connect attempt and set to null when it fires or the connection
		/// succeeds.
		/// </summary>
		private AsyncTimer _connectingFailedTimer;

		/// <summary>
		/// Nesting depth of callback(); readyToSend does nothing while it is above 0.
		/// </summary>
		protected int _inCallback;
	
		private bool _commsOpen;
		private int _connectState;



		// ABSTRACT METHODS, DERIVED CLASSES MUST IMPLEMENT THESE

		protected abstract void SendToNetwork(MessageItem msg);
		protected abstract void _connect();
		protected abstract void _disconnect();


		// PUBLIC METHODS

		protected MessageHandlerBase()
		{
			DBG.d("Created message handler");
			Initialize();
		}


		public void SetConfirmConnectionStatus(bool confirm)
		{
			_confirmConnectionStatus = confirm;
		}


		public void Initialize()
		{
            DBG.d("message handler Initialize");
			// Binds the three long-lived timers to their handlers; the connecting-failed and
			// pacing timers get their callbacks each time they are created.
			_deferredConnectTimer.Callback = new TimerCallback(DeferredConnect);
			_queueTimer.Callback = new TimerCallback(QueueTimeOut);
			_pingTimer.Callback = new TimerCallback(_onSendHeartbeat);
		}


		public void OpenComms()
		{
			DBG.d("openComms() " + _connectState);

			// The flag is set first because readyToSend and OnConnectionStatusChanged only connect
			// or reconnect while it is true; if a connection is already in progress, nothing more
			// is done.
			_commsOpen = true;
			if(_connectState == NOT_CONNECTED)
			{
				Connect();
			}
		}

		public void CloseComms()
		{
			DBG.d("closing connection");

			if(_commsOpen)
			{
				// Clearing the flag before disconnecting stops readyToSend and
				// OnConnectionStatusChanged from reconnecting, and discarding first leaves
				// _currentMessage null, so Disconnect re-queues nothing. The final SetConnectState
				// raises the event even when there was no connection to close.
				_commsOpen = false;
                DiscardAllMessages();
                DBG.v("Disconnect false 1");
                Disconnect(false);
				SetConnectState(NOT_CONNECTED);
			}
		}

		protected void DiscardAllMessages()
		{
            // Clears the queue under the lock, plus the retry list and the in-flight message, so a
            // later Disconnect has nothing to put back.
            try {
                _messagesLock.Lock();
                _lstMessages.Clear();
            } finally {
                _messagesLock.Unlock();
            }

			_lstRetry.Clear();
			_currentMessage = null;
		}

        protected virtual void Reconnect()
        {
            Reconnect(true);
        }

		protected virtual void Reconnect(bool immediate)
		{
			if(_commsOpen)
			{
                DBG.v("Disconnect false 2");
                // Disconnect(false) puts the in-flight block back at the front of the queue. The
                // deferred path waits for the delay from OnDisconnected, or DEFERRED_CONNECT_TIME
                // if that delay is 0 or less.
                Disconnect(false);
                if (immediate) {
                    Connect();
                } else {
                    bool keepDisconnected;
                    int reconnectTime;
                    OnDisconnected(out keepDisconnected, out reconnectTime);
                    reconnectTime = reconnectTime > 0 ? reconnectTime : DEFERRED_CONNECT_TIME;
                    _deferredConnectTimer.Start(reconnectTime);
                }
			}
		}

        public void RemoveTaggedBlocks(string tag)
		{
            // Clears the Message of each matching run, from a BLOCKSTART or SINGLE with this tag
            // through its BLOCKEND. Items stay in the list. Any item with another tag or an
            // already-cleared message ends the run. For example, with tag A, the queue [A:START,
            // A:IN, A:END, B:SINGLE] loses its first three messages, while an A:IN with no A:START
            // before it is kept.
            bool removing = false;

            // Locked so the list can't be changed while it is being iterated.

            try {
                _messagesLock.Lock();
                foreach (MessageItem item in _lstMessages) {
                    if (item.Message != null && item.Tag == tag) {
                        removing = removing || (item.TagBlock == BlockTagsType.BLOCKSTART || item.TagBlock == BlockTagsType.SINGLE);

                        if (removing) {
                            DBG.v("Queue:removeTaggedBlocks(), removing: { value="  + item.Message + ", blockState=" + item.TagBlock + " }");
                            item.Message = null;
                        }

                        removing = removing && (item.TagBlock != BlockTagsType.BLOCKEND && item.TagBlock != BlockTagsType.SINGLE);
                    } else {
                        removing = false;
                    }
                }
            } finally {
                _messagesLock.Unlock();
            }
		}

        public void AddMessageSequence(MessageItem[] msgItems, string blockTag)
		{
            // Three items become BLOCKSTART, INBLOCK, BLOCKEND; a one-item array is marked
            // BLOCKSTART only. With a null blockTag, the items keep their own tags and block
            // marks.
            if (blockTag != null) {
                for (int i = 0; i < msgItems.Length; i++) {
                    msgItems[i].Tag = blockTag;

                    if (i == 0) {
                        msgItems[i].TagBlock = BlockTagsType.BLOCKSTART;
                    } else if (i == msgItems.Length-1) {
                        msgItems[i].TagBlock = BlockTagsType.BLOCKEND;
                    }else{
                        msgItems[i].TagBlock = BlockTagsType.INBLOCK;
                    }
                }
            }

            try {
                    DBG.v("Locking queue to add message sequence");
                    _messagesLock.Lock();

                    // Each item goes through AddMessage, so only the first item (BLOCKSTART)
                    // clears older queued blocks with the same tag; the INBLOCK and BLOCKEND items
                    // that follow don't remove the start just added.
                    foreach (MessageItem msg in msgItems) {
                        AddMessage(msg);
                    }
            } finally {
                _messagesLock.Unlock();
                DBG.v("Unlocked queue after adding message sequence");
            }
		}

		public void AddMessage(MessageItem msgItm) 
		{
			if (msgItm == null || msgItm.Message == null) {
                const string msg = "AddMessage called with null item!";
                DBG.w(msg);
                return;
			}

            if (msgItm.TagBlock == BlockTagsType.NONE) {
                msgItm.TagBlock = BlockTagsType.SINGLE;
            }

			// A tagged block start or single message first drops queued blocks with the same tag, so
			// only the newest block for a tag waits to be sent.
			if (msgItm.Tag != null && (msgItm.TagBlock == BlockTagsType.BLOCKSTART || msgItm.TagBlock == BlockTagsType.SINGLE)) {
                DBG.d("Adding: "  + msgItm.Message + " and removing all previous with tag: " + msgItm.Tag);
				RemoveTaggedBlocks(msgItm.Tag);
			}

            try {
                DBG.v("Locking queue to add message");
                _messagesLock.Lock();
                // The queue holds the clone, not the caller's object. The index walks back from
                // the end while the new priority is higher than the one before it, so equal
                // priorities keep arrival order. With priorities [5,3,3], a new 3 goes to index 3
                // and a new 4 goes to index 1.
                MessageItem cloned = (MessageItem)msgItm.Clone();
                int priority = cloned.Priority;
                int index = _lstMessages.Count;
                while (index > 0 && priority > _lstMessages.ElementAt(index-1).Priority) index--;
                cloned.markAsQueued();
                _lstMessages.Insert(index, cloned);
                DBG.d("Message added to queue [" + msgItm.Tag + "] at " + index + " of " + _lstMessages.Count + ": " + _safeMsg(cloned.Message));
            } finally {
                _messagesLock.Unlock();
                DBG.v("Unlocked queue after add message");
            }

			DBG.d("AddMessage _connectState  " + _connectState + "   _commsOpen " + _commsOpen);

			//~ Check for stalled queue
			if (_currentMessage != null && _lstMessages.Count > 0 && _lstMessages.First().getQueueAge() > 120) {
				DBG.w("Queue has been blocked for 2 minutes. Cancelling wait for response to ["+ _currentMessage.Tag + "]: " +  _safeMsg(_currentMessage.Message));
				_currentMessage = null;
			}

			readyToSend();
		}

		// LIB INTERNAL METHODS (CALLABLE BY DERIVED CLASSES) 
		protected void readyToSend() {
			DBG.v($"readyToSend, inCallback: {_inCallback}, connectState: {_connectState}, currentMessage: {_currentMessage?.Message}, commsOpen: {_commsOpen}", "msgSync");
			// Inside a callback this does nothing; the outermost callback() calls it again on
			// exit. Connect only acts from NOT_CONNECTED, so in any other state below OPERATIONAL
			// this call changes nothing.
			if (_inCallback == 0) {
				if (_connectState >= OPERATIONAL && _currentMessage == null) {
					SendNextMessage();
				} else {
					if (_commsOpen) {
						Connect();
					}
				}
			}
		}

		/// <summary>
		/// Defaults to sendNext true, so the queue is checked for sending once the outermost
		/// callback finishes.
		/// </summary>
		protected void callback(string name, Action callbackAction) {
			callback(name, callbackAction, true);
		}
		/// <summary>
		/// Raises the depth so nested readyToSend calls are skipped, logs rather than rethrows
		/// exceptions from the action, and lets only the outermost exit resume sending.
		/// SendNextMessage passes false for SendNextPoll, so messages added by the poll are sent by
		/// SendNextMessage's own later check, not from here.
		/// </summary>
		protected void callback(string name, Action callbackAction, bool sendNext) {
			try {
        		_inCallback++;
				DBG.v($"Starting callback {name}, level {_inCallback}", "msgSync");
				callbackAction();
			} catch(Exception ex) {
				DBG.e("Exception thrown during callback from MessageHandler: " + ex);
			} finally {
				DBG.v($"Completed callback {name}, level {_inCallback}, sendNext: {sendNext}", "msgSync");
				if (--_inCallback == 0 && sendNext) {
					readyToSend();
				}
			}
		}


		// ABSTRACT METHODS THAT DERIVED CLASSES CAN INHERIT

		protected virtual void OnConnected() {
			// A state at or above OPERATIONAL, including OPERATIONAL_CONFIRMED, is left unchanged;
			// the state change reaches readyToSend through callback(), which starts sending the
			// queue.
			if (_connectState < OPERATIONAL)
				SetConnectState(OPERATIONAL);

			if (PING_TIME_PERIOD > 0) {
				_pingTimer.Stop();
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
			}
		}

		protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
		{
			// By default the handler reconnects; a reconnectTime of 0 makes callers use
			// DEFERRED_CONNECT_TIME.
			keepDisconnected = false;
			reconnectTime = 0;
		}

		protected virtual void OnSendHeartbeat()
		{
			// The default sends nothing and only rearms the ping timer.
			HeartbeatReceived();
		}

		protected virtual void OnSendMessageNow(MessageItem msg)
		{
			// Retries from QueueTimeOut also come through here, bypassing SendImmediateMessage, so
			// they neither extend the retry list nor replace _currentMessage.
			SendToNetwork(msg);
		}



		// INTERNAL METHODS

        protected void SendImmediateMessage(MessageItem msg)  
        {
            DBG.v("Sending [" + msg.Tag + "]: " + _safeMsg(msg.Message));

            // The retry list collects copies of every message of the block being sent. It starts
            // afresh only when the previous message was a BLOCKEND or SINGLE; otherwise this message
            // joins the earlier ones.
            if (_currentMessage != null) {
                if (_currentMessage.TagBlock == BlockTagsType.BLOCKEND || _currentMessage.TagBlock == BlockTagsType.SINGLE) {
                    _lstRetry.Clear();
                }
            }

            // For START, IN, END sent in a row, the retry list grows to three copies; the next
            // message after END clears it and starts a new list.
            _lstRetry.Add((MessageItem)msg.Clone());
            // keep track of current message in the Queue

            _currentMessage = msg;

            OnSendMessageNow(msg);
        }

        
        protected void SetConnectState(int connectState) 
		{
            DBG.d("SetConnectState: " + connectState);
            // The new state is stored before the event fires, so a readyToSend reached from the
            // handlers sees it. Within Connect, for example, this stops a second _connect call.
            int oldState = _connectState;
			_connectState = connectState;
            if (onConnectStateChanged != null)
                callback("onConnectStateChanged", () => { onConnectStateChanged(connectState, oldState); });
		}


        protected void HeartbeatReceived() 
		{
            DBG.v("heartbeatReceived");
			// Each call pushes the next heartbeat back by a full PING_TIME_PERIOD.
			_pingTimer.Stop();

			if(PING_TIME_PERIOD > 0)
			{
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
			}
		}
		
		protected void NetworkResponseReceived() 
		{
			// Only the timer is stopped; _currentMessage stays set, so readyToSend won't send the
			// next message until it is cleared.
			StopQueueTimer();
			if(_confirmConnectionStatus && _connectState == OPERATIONAL)
			{
				SetConnectState(OPERATIONAL_CONFIRMED);
			}
		}

		private void Connect()
		{
            DBG.v("Connect() " + _connectState);

			if(_connectState == NOT_CONNECTED)
			{
				DBG.d("_connect()");
				// Clearing it lets the block copies that Disconnect(false) re-queued be sent again
				// once the connection is operational.
				_currentMessage = null;

				SetConnectState(CREATING_CONNECTION);
				_connect();

				// CONNECTION_TIMEOUT is in milliseconds; 0 or less disables the timer. It isn't
				// armed if _connect already reported CONNECTED before returning, and an earlier
				// timer is stopped before being replaced.
				if(CONNECTION_TIMEOUT > 0 && _connectState < CONNECTED)
				{
                    if (_connectingFailedTimer != null) _connectingFailedTimer.Stop();
                    _connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");
                    _connectingFailedTimer.Callback = new TimerCallback(OnConnectingFailedCallback);
                    _connectingFailedTimer.Start(CONNECTION_TIMEOUT);
                }
			}
		}


        private void OnConnectingFailedCallback(AsyncTimer timer)
        {
            DBG.v("Check if failed to connect");

            // The reference is dropped first. The handler only acts if the state is still
            // CREATING_CONNECTION, and then OnConnectionStatusChanged(false) schedules the next
            // attempt.
            _connectingFailedTimer = null;

            if (_connectState == CREATING_CONNECTION)
            {
                DBG.i("Failed to connect after trying for " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
                Disconnect(false);
                OnConnectionStatusChanged(false);
            }
        }


		protected virtual void Disconnect(bool discardRetryQueue) 
		{ 
			DBG.d("Disconnect()");
			// Does nothing when already NOT_CONNECTED. Block copies are only put back if a message
			// was in flight at OPERATIONAL or above.
			if(_connectState > NOT_CONNECTED)
			{
				if (_connectState >= OPERATIONAL && _currentMessage != null) {   
					int retryIndex = 0;
					while(_lstRetry.Count > 0)
					{  
						MessageItem meta = _lstRetry.First();
						DBG.v(() => ("Meta: " + _safeMsg(meta.Message)));
						_lstRetry.RemoveAt(0);
						
						//add retry messages at front of queue, as we need to re-send them as part of same block as current
                        if (!discardRetryQueue) {
                            // Copies are inserted at indices 0, 1, 2…, so their order is kept and
                            // they go ahead of all queued messages whatever their priority; retry
                            // list [S, I] with queue [X] becomes [S, I, X].
                            try {
                                _messagesLock.Lock();
                                meta.markAsQueued();
                                _lstMessages.Insert(retryIndex++, meta);    
                            } finally {
                                _messagesLock.Unlock();
                            }
                        }
					}
				}
			
				DBG.d("comms disconnect");
				_disconnect();
				
				SetConnectState(NOT_CONNECTED);
				
				bool keepDisconnected; 
				int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);
				
                // Stops the queue, deferred-connect, ping and pacing timers.
                StopQueueTimer();
	
                _deferredConnectTimer.Stop();
				
				_pingTimer.Stop();
				
				if(_delayBetweenMessagesTimer != null)
				{
					_delayBetweenMessagesTimer.Stop();
					_delayBetweenMessagesTimer = null;
				}
				
                // With discardRetryQueue the copies were dropped above, and the in-flight message
                // is forgotten too.
                if (discardRetryQueue) {
                    _currentMessage = null;
                }
			}
		}

		protected virtual void OnConnectionStatusChanged(bool connected) 
		{
			// Derived classes call this when the link comes up or goes down. This handler doesn't
			// call _disconnect or re-queue anything; it only moves the state and schedules a
			// reconnect.
			DBG.d("OnConnectionStatusChanged(" + connected + ")");

			if(connected)
			{
				SetConnectState(CONNECTED);
				
				if (_connectingFailedTimer != null)
				{
					_connectingFailedTimer.Stop();
					_connectingFailedTimer = null;
				}
                _deferredConnectTimer.Stop();
				OnConnected();
			}
			else
			{
				bool keepDisconnected; 
				int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);

				SetConnectState(NOT_CONNECTED);
				
				DBG.d("defer connect? _commsOpen " + _commsOpen + " keepDisconnected " + keepDisconnected);
				// start auto re-connection
				if(_commsOpen && !keepDisconnected)
				{
					// A reconnect is only scheduled while comms are open and OnDisconnected
					// doesn't ask to stay disconnected.
					reconnectTime = reconnectTime > 0 ? reconnectTime : DEFERRED_CONNECT_TIME;
					_deferredConnectTimer.Start(reconnectTime);
				}
			}
		}
		
		private void DeferredConnect(AsyncTimer from)
		{
			DBG.v("DeferredConnect timeout");
			_deferredConnectTimer.Stop();
			
			// Connect only acts if the state is NOT_CONNECTED when the timer fires.
			Connect();
		}
		
		private void _onSendHeartbeat(AsyncTimer firedBy)
		{
			DBG.v("_onSendHeartbeat() called");
			// The timer stays off until HeartbeatReceived rearms it; the override runs inside
			// callback() so the queue resumes afterwards.
			_pingTimer.Stop();
			callback("OnSendHeartbeat", () => { OnSendHeartbeat(); });
		}

		protected internal bool DelayNextMessage()
		{
			// Returns true and arms a new one-shot timer when pacing is on. While that timer
			// exists, SendNextMessage returns early.
			bool retVal = DELAY_BETWEEN_MESSAGES > 0;
			if (retVal)
			{
				if(_delayBetweenMessagesTimer != null)
				{
					_delayBetweenMessagesTimer.Stop();
					_delayBetweenMessagesTimer = null;
				}
				
				_delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
				_delayBetweenMessagesTimer.Callback = new TimerCallback(DelayBetweenMessagesTimeOut);
				_delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
			}
			return retVal;
		}
		
		protected internal void SendNextMessage() 
		{ 
			SendNextMessage(false);
		}
		
		protected internal void SendNextMessage(bool immediatePoll) {
            // While pacing, nothing is sent; DelayBetweenMessagesTimeOut calls this method again
            // once the gap has passed.
            if (_delayBetweenMessagesTimer != null)
            {
                DBG.d("SendNextMessage() - delaying between Messages");
                return;
            }

            DBG.d("SendNextMsg() Number in QUEUE  " + _lstMessages.Count);
            if (_lstMessages.Count == 0) 
			{   
				// With an empty queue, the retry list and in-flight message are cleared and the
				// derived class gets a chance to poll.
				DiscardAllMessages();
				StopQueueTimer();

                callback("SendNextPoll", () => { SendNextPoll(immediatePoll); }, false);
            }

            if (_lstMessages.Count > 0) 
			{
                MessageItem m= new MessageItem();

                try {
                    DBG.v("Locking queue to remove message");
                    _messagesLock.Lock();

                    // Skips leftovers with a null Message: [null, null, X] sends X. If only
                    // leftovers were queued, the recursive call below finds the queue empty and
                    // polls.
                    while(m.Message == null && _lstMessages.Count > 0)
                    {  
                        m=_lstMessages.First();
                        _lstMessages.RemoveAt(0);
                    }
                } finally {
                    _messagesLock.Unlock();
                    DBG.v("Unlocked queue, removed message (" + _lstMessages.Count + " remaining) [" + m.Tag + "]: " + _safeMsg(m.Message));
                }

                if(m.Message == null) {
                    SendNextMessage();
                } else {
                    SendImmediateMessage(m);
                }
            }
		}

		protected virtual void SendNextPoll() {
		}

		/// <summary>
		/// The default ignores immediatePoll and calls the parameterless hook, which does nothing.
		/// </summary>
		protected virtual void SendNextPoll(bool immediatePoll) {
			SendNextPoll();
		}

		private void DelayBetweenMessagesTimeOut(AsyncTimer firedBy)
		{
			DBG.v("_delayBetweenMessagesTimeOut()");
			// The timer must be cleared before SendNextMessage, which would otherwise return
			// early.
			if(_delayBetweenMessagesTimer != null)
			{
				_delayBetweenMessagesTimer.Stop();
				_delayBetweenMessagesTimer = null;
			}
			
			SendNextMessage();
		}

		protected internal void StartQueueTimer(int timeout, int retry) 
		{ 
			StopQueueTimer();
			
			// -1 picks the defaults, so (-1, -1) gives a 30000 ms timeout and retries of -1.
			timeout = timeout != -1 ? timeout : CONNECTION_TIMEOUT;
			retry = retry != -1 ? retry : CONNECTION_RETRY;

			if(timeout > 0)
			{
				DBG.v("_startQueueTimer  " + timeout);
				
			}
			else
			{
				// A timeout of 0 or less becomes 1, so the timer fires almost at once and
				// QueueTimeOut paces the queue.
				timeout = 1;
				DBG.v("_startQueueTimer - to pace ");
			}

			if (_currentMessage != null)
			{
				// The retry count is kept on the message itself, and QueueTimeOut counts it down.
				_currentMessage.Retries = retry;
				DBG.v("_startQueueTimer retry num = " + retry);
			}
			
			DBG.d(string.Format("_startQueueTimer  timeout {0} : retry {1}", timeout, retry));
			_queueTimer.Stop();
			
			_queueTimer.CreateTimer(timeout);
		}
		
		protected virtual void QueueTimeOut(AsyncTimer firedBy)
		{
			MessageItem msg = _currentMessage;
			DBG.d(string.Format("_queueTimeOut timeout _currentMessage {0} : Retries {1}",msg,msg==null?0:msg.Retries ));
			
			if(msg != null)
			{
				// With retries set to 2, the first two timeouts resend the message and bring the
				// count to 0. The third then hits the retry limit and Reconnect(false) re-queues
				// the block.
				if (msg.Retries > 0)
				{ // want to retry  
					// also queue timer stopped and then started again in SendImmediateMessage()
					msg.Retries = msg.Retries-1;
					Debug.Debug.MsgRetried();
					OnSendMessageNow(msg);
				}
				else
				{ // reconnect
					StopQueueTimer();
					// With EXPECT_NO_RESPONSE, the message is dropped so the next can go. Other
					// negative values move on without clearing it, and SendNextMessage either
					// replaces it or, if the queue is empty, clears it.
					if (msg.Retries == EXPECT_NO_RESPONSE) // no response
					{
						_currentMessage = null;
						SendNextMessage();
					}
					else if (msg.Retries < 0) // infinite retries
					{
						SendNextMessage();
					}
					else
					{
						Debug.Debug.RetryLimitExceeded();
						Reconnect(false);
					}
				}
			}
			else
				Reconnect(false);
		}
		
		protected internal void StopQueueTimer() 
		{ 
			DBG.d("Stopping queue timer");
			_queueTimer.Stop();
		}

		//Implement IDisposable. 
		public void Dispose() 
		{                
			// Stops and releases the timers; the connection is not closed here.
			Dispose(true);
			GC.SuppressFinalize(this);   
		}

		/// <summary>
		/// null becomes an empty string. A byte[] is decoded with ENCODING and falls back to hex if
		/// decoding throws; any other value uses ToString.
		/// </summary>
		protected string _safeMsg(object msg) {
			if (msg == null) {
				return "";
            }
			string str;
			if (msg.GetType() == typeof(byte[])) {
				byte[] msgBytes = (byte[]) msg;
				try {
					str = ENCODING.GetString(msgBytes, 0, msgBytes.Length);
				} catch(Exception ex) {
					Debug.Debug.LogException(ex);
					str = Debug.Debug.hexify(msgBytes);
				}
			} else str = msg.ToString();

			return DBG.SafeString(str);
		}
		

		// PROTECTED METHODS

		protected virtual void Dispose(bool disposing) 
		{
			// The _disposed flag makes repeated calls do nothing. Only the timers are stopped and
			// disposed; the queue and the network connection are left as they are.
			if(!this._disposed)
			{
				if(_deferredConnectTimer != null) 
				{
					_deferredConnectTimer.Stop();
					_deferredConnectTimer.Dispose();
				}

				if(_delayBetweenMessagesTimer != null) 
				{
					_delayBetweenMessagesTimer.Stop();
					_delayBetweenMessagesTimer.Dispose();
				}
				
				if(_pingTimer != null) 
				{
					_pingTimer.Stop();
					_pingTimer.Dispose();
				}

				if (_queueTimer != null)
				{
					_queueTimer.Stop();
					_queueTimer.Dispose();
				}

				if (_connectingFailedTimer != null)
				{
					_connectingFailedTimer.Stop();
					_connectingFailedTimer.Dispose();
				}
				
				this._disposed = true;
			}
		}
	}
}
