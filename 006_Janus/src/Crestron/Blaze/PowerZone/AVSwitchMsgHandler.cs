using System;
using System.Text.RegularExpressions;

using Janus;
using Janus.Debug;
using Janus.Timer;

namespace Janus.Crestron.Blaze.PowerZone
{
    using Janus.MessageHandler;

    /// <summary>
    /// Message handler for the AV switch connection
    /// </summary>
    class AVSwitchMsgHandler : MessageHandler
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(AVSwitchMsgHandler).FullName);

        const int POLL_TIME = 30000;

        Blaze _parent;
        AsyncTimer _pollTimer;

        public AVSwitchMsgHandler(Blaze parent)
        {
            _parent = parent;

            ENCODING = BYTE_ENCODING;
            CONNECTION_TIMEOUT = 3000;
            CONNECTION_RETRY = 2;
            // A ping period of 0; polling runs through SendNextPoll instead.
            PING_TIME_PERIOD = 0;


            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
        }

        internal void SendMessage(string message, string tag)
        {
            SendMessage(message, tag, null);
        }

        /// <summary>
        /// Opens comms on demand, so the first message also triggers the connection.
        /// </summary>
        internal void SendMessage(string message, string tag, Action<string, string, string> action)
        {
            if (!CommsOpen)
            {
                OpenComms();
            }

            MessageItem mi = new MessageItem();
            mi.Message = message;
            mi.Tag = tag;
            mi.Timeout = 5000;
            mi.ResponseHandler = action;
            mi.TagBlock = BlockTagsType.SINGLE;
            AddMessage(mi);
        }

        protected override void SendNextPoll()
        {
            if (null != _pollTimer && _pollTimer.Running)
            {
                return;
            }
            // A pending poll is kept, not restarted, so only one poll is pending and it fires
            // POLL_TIME after it was set; otherwise the next poll gets a fresh timer.
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            _pollTimer.CreateTimer(POLL_TIME);
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_pollTimeOut()");
            if (null != _pollTimer)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
            // The timer is cleared before polling, so a poll started by the parent can create a
            // new one.
            _parent.OnSendPoll();
        }

        protected override void OnSendMessageNow(MessageItem msg)
        {
            // Appends the line terminator the device needs, once: a retry re-sends the same item.
            // The stored message keeps the newline, and the echo match below escapes it.
            if (!msg.Message.ToString().EndsWith("\n")) msg.Message = msg.Message.ToString() + "\n";
            SendToNetwork(msg);
        }

        protected override string OnHandleInput ( string inputBuffer, MessageItem lastSent, out bool more, out bool async )
        {
            more = false;    // Useful for receiving on multiple lines;
            async = false;

            if (null == lastSent)
            {
                async = true;
                // Assume some async feedback
                DBG.v("Asynchronous message: "+inputBuffer+"");
                // The greedy Singleline ".*\n" finds the end of the last complete line; a trailing
                // partial line is kept for the next call.
                int lastEnd = -1;
                string regex = @".*\n"; // get the last complete buffer
                Match match = Regex.Match(inputBuffer, regex, RegexOptions.Singleline);
                if (match.Success)
                {
                    lastEnd = match.Index + match.Value.Length;
                }
                regex = @"(.*\n)"; // all of the buffers
                match = Regex.Match(inputBuffer, regex);
                while (match.Success)
                {
                    _parent.OnAsyncMessage(match.Groups[1].ToString());
                    match = match.NextMatch();
                }

                if (-1 != lastEnd)
                {
                    // Only the unterminated remainder is kept, e.g. "a\nb\nc" leaves "c".
                    inputBuffer = inputBuffer.Substring(lastEnd);
                }
                else
                {
                    // No newline yet: null is returned and the base keeps the text for the next read.
                    inputBuffer = null;
                }
            }
            else
            {
                // A success reply is the response text, then '*', then the sent command echoed;
                // group 1 is the response.
                string regex = "^(.*)\\*" + Regex.Escape(lastSent.Message.ToString());
                Match match = Regex.Match(inputBuffer, regex, RegexOptions.Singleline);

                string errorCode = null;
                string responseCode = null;

                if ( !match.Success )
                {
                    // Otherwise an error reply "response#code\n" is accepted, with the response in
                    // group 1 and the code in group 2.
                    regex = @"^(.*)#(.*)\n";
                    match = Regex.Match(inputBuffer, regex, RegexOptions.Singleline);
                    if (match.Success)
                    {
                        DBG.e ( "Found error "+match.Groups[1]+" : "+match.Groups[2]);
                        responseCode = match.Groups[1].ToString();
                        errorCode = match.Groups[2].ToString();
                    }
                }
                else
                {
                    responseCode = match.Groups[1].ToString();
                    DBG.v("Matched '"+regex+"', result: "+responseCode);
                }

                if (!match.Success)
                {
                    // Nothing matched yet: null is returned and the base keeps the text, so the next
                    // read is appended to it.
                    inputBuffer = null;
                }
                else
                {
                    // Marks the reply as received before the handler runs, on both success and
                    // error replies.
                    NetworkResponseReceived();
                    if (null != errorCode)
                    {
                        DBG.w("Error response "+errorCode+" to "+lastSent.Message);

                    }
                    if ( null != lastSent.ResponseHandler )
                    {
                        DBG.d("onHandleInput: response = " + responseCode + " lastSent: " + lastSent.Message );
                        Action<string, string, string> action = (Action<string, string, string>)lastSent.ResponseHandler;
                        // The handler gets the response, the error code (null on success) and the
                        // command sent.
                        action(responseCode, errorCode, lastSent.Message.ToString() );
                    }
                    // Changes the amplifier pushed while this reply was awaited are folded into
                    // its response, so its lines also go to the async path (reply lines are
                    // feedback of the same form, handled again to the same state).
                    foreach (Match line in Regex.Matches(responseCode, @".*\n")) _parent.OnAsyncMessage(line.Value);
                    inputBuffer = inputBuffer.Substring(match.Index + match.Value.Length);
                }
            }
            return inputBuffer;
        }

        protected override void Dispose(bool disposing)
        {
            // The poll timer is stopped before disposal so it cannot fire into a disposed handler.
            if (disposing && null != this._pollTimer)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
