/*
 * Drives a newline-terminated command link for Blaze. SendMessage opens comms if needed and queues
 * each command as a MessageItem with a 5 s timeout, and OnSendMessageNow appends a newline before
 * sending. OnHandleInput matches replies against the last sent command, or against an error form
 * using "#", and passes the result to that command's response handler. Lines that arrive with no
 * command outstanding go to the parent's OnAsyncMessage one at a time. Each time the base class
 * calls SendNextPoll, a fresh 30 s timer is started, and its expiry calls the parent's OnSendPoll.
 */
using System;
using System.Text.RegularExpressions;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Timer;

namespace Janus.Crestron.Blaze.PowerZone
{
    class AVSwitchMsgHandler : MessageHandler.MessageHandler
    {
        private const int POLL_TIME = 30000;

        private Blaze _parent;

        private AsyncTimer _pollTimer;
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVSwitchMsgHandler).FullName);

        #region Constructors

        public AVSwitchMsgHandler(Blaze parent)
            : base()
        {
            _parent = parent;

            ENCODING = BYTE_ENCODING;
            CONNECTION_TIMEOUT = 3000;
            CONNECTION_RETRY = 2;
            PING_TIME_PERIOD = 0;   // Don't use connection timer on meeting Zone

            // This timer is created but not started; SendNextPoll replaces it before any poll
            // runs.
            _pollTimer = new AsyncTimer("Poll");

            _pollTimer.Callback = PollTimeOut;
        }

        #endregion Constructors

        #region Class Function Definitions

        internal void SendMessage(string message, string tag)
        {
            SendMessage(message, tag, null);
        }

        internal void SendMessage(string message, string tag, Action<string, string, string> action)
        {
            // Comms are opened lazily on the first send.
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
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            // The old timer is stopped and replaced, so only one poll is ever pending.
            _pollTimer = new AsyncTimer("Poll");

            _pollTimer.Callback = PollTimeOut;
            _pollTimer.CreateTimer(POLL_TIME);
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_pollTimeOut()");
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                // Clearing the field lets SendNextPoll and Dispose skip a timer that has already
                // fired.
                _pollTimer = null;
            }

            _parent.OnSendPoll();
        }

        protected override void OnSendMessageNow(MessageItem msg)
        {
            // Message is rewritten in place, so anything that later reads this item's Message sees
            // the trailing newline.
            msg.Message = msg.Message.ToString() + "\n";
            SendToNetwork(msg);
        }

        /// <summary>
        /// Override the OnReceivedFromNetwork handler
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="lastSent"></param>
        /// <param name="more"></param>
        /// <param name="async"></param>
        /// <returns></returns>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            
            if (lastSent == null)
            {
                DBG.v("Asynchronous message: " + inputBuffer);

                async = true;
                int lastEnd = -1;
                // The greedy pattern with Singleline reaches the last newline, so lastEnd is the
                // length of all complete lines. For example, in "a\nb\nc" it is 4, and "c" is
                // kept.
                string pattern = ".*\\n";
                Match match = Regex.Match(inputBuffer, pattern, RegexOptions.Singleline);
                if (match.Success)
                {
                    lastEnd = match.Index + match.Value.Length;
                }

                // Without Singleline, "." stops at a newline, so each match is exactly one line.
                // For example, "a\nb\nc" dispatches "a\n" and "b\n" and leaves "c" unsent.
                pattern = "(.*\\n)";
                match = Regex.Match(inputBuffer, pattern);
                while (match.Success)
                {
                    _parent.OnAsyncMessage(match.Groups[1].ToString());

                    match = match.NextMatch();
                }

                // With no newline at all the result is null, which leaves the buffer unchanged
                // until more data arrives.
                if (lastEnd != -1)
                {
                    inputBuffer = inputBuffer.Substring(lastEnd);
                }
                else
                {
                    inputBuffer = null;
                }
            }
            else
            {
                // A reply is any text followed by "*" and the sent command. Singleline lets the
                // response span lines, and greedy (.*) runs to the last such echo. For example,
                // for a command CMD, "ON*CMD" gives the response "ON".
                string pattern = "^(.*)\\*" + Regex.Escape(lastSent.Message.ToString());

                Match match = Regex.Match(inputBuffer, pattern, RegexOptions.Singleline);

                string response = null;
                string error = null;

                if (!match.Success)
                {
                    // This is the error fallback. For example, "E1#bad\n" gives the response "E1"
                    // and the error "bad".
                    pattern = "^(.*)#(.*)\\n";
                    match = Regex.Match(inputBuffer, pattern, RegexOptions.Singleline);
                    if (match.Success)
                    {
                        DBG.e("Found error " + match.Groups[1] + " : " + match.Groups[2]);

                        response = match.Groups[1].ToString();
                        error = match.Groups[2].ToString();
                    }
                }
                else
                {
                    response = match.Groups[1].ToString();
                    DBG.v("Matched '" + pattern + "', result: " + response);
                }

                if (!match.Success)
                {
                    // When neither form matches, the buffer is kept and nothing is consumed.
                    inputBuffer = null;
                }
                else
                {
                    NetworkResponseReceived();

                    if (error != null)
                    {
                        DBG.w("Error response " + error + " to " + lastSent.Message);
                    }

                    if (lastSent.ResponseHandler != null)
                    {
                        DBG.d("onHandleInput: response = " + response + " lastSent: " + lastSent.Message.ToString());
                        // The cast relies on SendMessage having stored an Action<string, string,
                        // string>. The handler receives the response, the error (null for a normal
                        // reply) and the sent command text.
                        Action<String, String, String> responseHandler = (Action<String, String, String>)lastSent.ResponseHandler;
                        responseHandler(response, error, lastSent.Message.ToString());
                    }

                    // Consumed text is dropped, and the remainder goes back to the base receive
                    // loop.
                    inputBuffer = inputBuffer.Substring(match.Index + match.Value.Length);
                }
            }
            return inputBuffer;
        }

        protected override void Dispose(bool disposing)
        {
            // The poll timer is released only on explicit disposal, before the base cleanup.
            if (disposing)
            {
                if (_pollTimer != null)
                {
                    _pollTimer.Stop();
                    _pollTimer.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        #endregion Class Function Definitions
    }
}
