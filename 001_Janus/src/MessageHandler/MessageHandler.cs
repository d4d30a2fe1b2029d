using System;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.Comms;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Connects queued messages to a CommsInterface. It buffers received text, hands it to the
    /// overridable parse hooks, and can send one character at a time, waiting for each echo.
    /// </summary>
    public class MessageHandler : MessageHandlerBase
    {

        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(MessageHandler).FullName);

        /// <summary>
        /// Time to wait for a character's echo before resending it. At 0 or below the echo timer
        /// never starts, so a lost echo is not resent.
        /// </summary>
        protected int ECHO_CHAR_CONNECTION_TIMEOUT;
        protected int SPACING_CHAR_CONNECTION_RETRY = 1;

		private string _inputBuffer;
        private bool _hasSerialEcho;
        private bool _characterSpacing;
        // string for buffering spaced data
        private string _spacedData;

        private AsyncTimer _echoTimer;

        private int _spacedTimeout;
        private int _spacedRetry;
        private char _spacedChar;

        private CommsInterface _comms;

        /// <summary>
        /// Default constructor
        /// </summary>
        public MessageHandler()
		{
		}

        /// <summary>
        /// Initialize the object as-per ILiteDriver
        /// </summary>
        /// <param name="comms"></param>
        public virtual void Initialize(CommsInterface comms)
        {
            DBG.d("Initialized message handler");

            // The base Initialize runs first, and then any earlier comms object is unhooked and
            // disposed, so a handler is never subscribed to two transports.
            Initialize();

            // Dispaose of any previous comms as well as their event handlers
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
                _comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
                _comms.Disconnect();
                _comms.Dispose();
            }

            _comms = comms;
            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromNetwork += OnReceivedFromNetwork;
        }

        /// <summary>
        /// Initialize the object with more control over implementation
        /// </summary>
        /// <param name="comms"></param>
        /// <param name="serialecho"></param>
        /// <param name="characterSpacing"></param>
        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            Initialize(comms);

            // These flags are set after Initialize(comms) has hooked the events, so any data that
            // arrives in between is handled with the previous flag values.
            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }

        protected override void Dispose(bool disposing)
        {
            DBG.d(this + "#" + GetHashCode().ToString("X8") + ".Dispose, _comms: " + _comms);
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
                _comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
                _comms.Disconnect();
                _comms.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Method to do something with contents of input buffer before starting message handler (while within the Synchronized context)
        /// </summary>
        /// <param name="inputBuffer">The current buffer contents</param>
        /// <param name="lastSent">The message to which this is a response</param>
        /// <returns>null to take no further action, otherwise the contents of the input buffer to proceed with</returns>
        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            // Returning null leaves the buffer unchanged.
            return null; // nothing special by default
        }

        /// <summary>
        /// Method to parse input buffer and respond to it appropriately (must be Thread-Safe: called outside the Synchronized context)
        /// </summary>
        /// <param name="inputBuffer">The current buffer contents</param>
        /// <param name="lastSent">The message to which this is a response</param>
        /// <param name="more">outputs: Indicates that more device messages are expected</param>
        /// <param name="async">outputs: indicates that the messages were asynchronous device messages</param>
        /// <returns>null to take no further action, otherwise the contents of the input buffer to proceed with</returns>
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;

            // The base version parses nothing and returns null, so the receive loop ends at once.
            return null;
        }

        /// <summary>
        /// Method to do something with stored messages when the connection is lost, to decide whether to resend them etc.
        /// </summary>
        /// <param name="inputBuffer">The current buffer contents</param>
        /// <param name="lastSent">The message sent when the connection was lost</param>
        /// <param name="retryLastSent">outputs: whether to resend the message when the connection is regained</param>
        /// <returns></returns>
		protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
		{
            retryLastSent = false;
            // Returning null means the hook has no opinion, and the caller then requeues the retry
            // list.
            return null;
		}

        protected void ClearInputBuffer()
        {
            _inputBuffer = "";
        }

        //=== Inherited from MessageHandler ============================

        protected override void SendToNetwork(MessageItem msg)
        {
            byte[] bytes;

            if (_comms == null)
            {
                DBG.w("Message sent before comms initialised: " + msg + ", " + (msg == null ? "" : msg.Message));
                return;
            }

            //  If the timeout is set and the character spacing is not enabled
            //  or does not apply (spaced text starts its timer below) then
            //  start the queue timer
            if (!msg.InhibitTimer && (!_characterSpacing || msg.Message is byte[] || msg.Message is IByteEncodedMessage || msg.Message is HTTPMsg))
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }

            //  If we can be byte encoded then chances are we need to be sent as a byte[]
            IByteEncodedMessage ben = msg.Message as IByteEncodedMessage;
            // A raw byte[] takes priority over IByteEncodedMessage. Either is sent as it is, with
            // no character spacing.
            byte[] barr = msg.Message as byte[];

            if (barr == null && ben != null)
            {
                barr = ben.ByteEncoding;
            }

            //  If it is a byte[] array then this is our transmission method
            if (barr != null)
            {
                DBG.dbin("COMMS > ", barr, "COMMS");
                _comms.SendData(barr);
                return;
            }

            ExtendedCommsInterface extended;
            if (msg.Message is HTTPMsg)
            {
                DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
                extended = _comms as ExtendedCommsInterface;
                // This assumes the comms object also implements ExtendedCommsInterface. If it does
                // not, the cast gives null and this line throws.
                extended.SendData(msg.Message);
                return;
            }

            //  If we are a normal piece of data and we are not spacing out
            if (!_characterSpacing)
            {
                bytes = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());

                DBG.dbin("COMMS > ", bytes, "COMMS");
                _comms.SendData(bytes);
                return;
            }

            ////  Do some message spacing based upon the character we are about to send

            //  Get message to send and begin the timer
            string sendString = msg.Message.ToString();
            if (!msg.InhibitTimer)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }

            StartEchoTimer();

            // The message must not be empty, because sendString[0] throws on an empty string.
            _spacedChar = sendString[0];
            bytes = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());

            DBG.dbin("COMMS > ", bytes, "COMMS");
            _comms.SendData(bytes);

            // The remaining characters are stored here, and SendNextSpacedChar sends them one by
            // one as each echo arrives, or without serial echo as each echo timeout fires. For
            // example, "AB\n" sends "A" now and stores "B\n".
            _spacedData = sendString.Substring(1);
            _spacedTimeout = msg.Timeout;
            _spacedRetry = msg.Retries;
        }
		
        //  Create the connection to the remote host
        protected override void _connect()
        {
            // Text left over from an earlier connection is cleared, so it cannot be matched
            // against new replies.
            _inputBuffer = "";
			_comms.Connect();
		}

        //  Disconnect from remote host
        protected override void _disconnect()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
            _comms.Disconnect();
        }

        //  Decide what to do when our underlying network connection changes state
        protected override void OnConnectionStatusChanged(Boolean connected)
		{
            if (!connected)
			{
				MessageItem lastSent = _currentMessage;

                bool retryCommand = false;
                string revisedBuffer = null;
                callback("OnHandleInputOnClose", () =>
                {
					// revisedBuffer and retryCommand are assigned inside the callback, so they are
					// only read after callback returns.
					revisedBuffer = OnHandleInputOnClose(_inputBuffer, lastSent, out retryCommand);
                }, false);

                if (revisedBuffer == null)
                {
                    // take it that the method didn't provide an opinion
                    retryCommand = true;
                }
                else
                {
                    _inputBuffer = revisedBuffer;
                }

                if (_currentMessage != null)
                {
                    _currentMessage = null;

                    if (retryCommand)
                    {
                        // Items leave the retry list in order and go back to the front of the
                        // main queue, in that order, under _messagesLock.
                        int retryIndex = 0;
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem item = _lstRetry.First();
                            _lstRetry.RemoveAt(0);

                            try
                            {
                                _messagesLock.Lock();
                                item.markAsQueued();
                                _lstMessages.Insert(retryIndex++, item);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
			}

            base.OnConnectionStatusChanged(connected);
		}

        protected void OnReceivedFromNetwork(Byte[] rxData)
		{
			// _currentMessage is captured once on entry, so every parse pass in this call matches
			// against the same message even if the current one changes during the call.
			MessageItem lastSent = _currentMessage;

            DBG.dbin("COMMS < ", rxData, "COMMS");

            _inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);

            DBG.v("OnReceivedFromNetwork inputBuffer = " + _inputBuffer, "INPUT_BUFFER");

            //  If we have serial echo and are spacing the characters out then 
            //  kill the echo timer and send the next character in the sequence
            if (_hasSerialEcho && _characterSpacing)
            {
                //  kill the timer
                StopEchoTimer();
                //  send next char in sequence (or do nothing if done)
                SendNextSpacedChar();
            }

			string revisedBuffer = null;
			
			callback("OnHandleSpecialCaseInput", () =>
            {
                // A non-null result replaces the input buffer below.
                revisedBuffer = OnHandleSpecialCaseInput(_inputBuffer, lastSent);
			}, false);

			if (revisedBuffer != null)
			{
				_inputBuffer = revisedBuffer;
                DBG.v("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
			}
			
			if (_inputBuffer.Length > 0)
			{
				MessageItem firstMessage = _currentMessage;
				Boolean handled = false;
				bool normalExit = true;
				
				// Loop until not handled (and no buffered message) or error
				//      Not handled - need to wait more
				//      An error - could be a dodgy match or something right at the end
				revisedBuffer = _inputBuffer;
				
				while (revisedBuffer != null)
				{
					Boolean moreComing = false;
					Boolean tempHandled = false;
					Boolean async = false;
					
					try
					{
                        _inCallback++;
                        DBG.v(string.Format("Starting callback OnHandleInput, level {0}", _inCallback), "msgSync");
						// Each pass is given the whole remaining buffer. A null return means an
						// incomplete message or nothing left, and ends the loop.
						revisedBuffer = OnHandleInput(_inputBuffer, lastSent, out moreComing, out async); // revised buffer points to the remainder
						tempHandled = moreComing;
						
						if (revisedBuffer == null)
						{
							DBG.d("_onReceivedFromNetwork nothing more to process (handled = " + handled + ", moreComing = " + moreComing + ")");
						}
						else
						{
							// Only the first synchronous reply that does not expect more data
							// marks the message as handled. Asynchronous device messages never do.
							if (!async && !handled)
							{
								handled = !tempHandled;
							}

							_inputBuffer = revisedBuffer;

                            DBG.d("_onReceivedFromNetwork complete message, handled = " + handled + " more = " + tempHandled + " async = " + async + " input len = " + (_inputBuffer == null ? 0 : _inputBuffer.Length) + " inputBuffer = " + _inputBuffer);
						}
					}
					catch (Exception ex)
					{
						Janus.Debug.Debug.LogException(ex);
						DBG.e("Exception in OnReceivedFromNetwork: " + ex);
						
						// Serious error, abandon ship
						_inputBuffer = "";
						revisedBuffer = null;
						normalExit = false;
					}
					finally
                    {
                        DBG.v(string.Format("Completed callback OnHandleInput, level {0}, sendNext: false", _inCallback), "msgSync");
                        _inCallback--;
                    }
                }
				
                // if we report that we are done with the current message, move to the next one
				if ((!normalExit) || ((handled) && (_currentMessage == firstMessage)))
				{
                    if (!DelayNextMessage())
                    {
                        SendNextMessage();
                    }
                }
            }
		}
		
        private void StartEchoTimer()
        {
            // With a timeout of 0 or below, no echo timer is started, so nothing stops the old one
            // either.
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                //  Stop any existing echo timer
                StopEchoTimer();

                //  Create our timer
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback = EchoTimeOut;
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        private void EchoTimeOut(AsyncTimer firedBy)
        {
            //  Without serial echo the timer only spaces the characters, so send the next one
            if (!_hasSerialEcho)
            {
                SendNextSpacedChar();
                return;
            }

            //  Restart our timer
            StartEchoTimer();

            byte[] bToSend = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(bToSend);
        }

        /// <summary>
        /// Stop the echo timer
        /// </summary>
        private void StopEchoTimer()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
        }

        private void SendNextSpacedChar()
        {
            DBG.d("_sendNextSpacedChar ");

            //  If we still have more data to send then drop next char and send it
            if (_spacedData != null && _spacedData.Length > 0)
            {
                //  Get our char
                _spacedChar = _spacedData[0];

                //  Chop off the string
                _spacedData = _spacedData.Substring(1);

                //  Begin timer (if we are going to have more to send
                if (_spacedData != "")
                {
                    StartEchoTimer();
                }

                byte[] bToSend = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(bToSend);
            }
        }
    }
}
