/*
 * Connects a queued message sender in the base class to a comms transport. It subscribes to the
 * transport's status and receive events, writes outgoing messages as bytes, and collects received
 * text in an input buffer that subclasses parse through virtual hooks. Received data is posted
 * through requestQueueAction, offered to OnHandleSpecialCaseInput, then to OnHandleInput
 * repeatedly until it returns null, and the next queued message is sent once a reply completes the
 * current one. On disconnect, OnHandleInputOnClose decides whether messages awaiting retry go back
 * to the front of the queue, and an optional character-spacing mode sends text one character at a
 * time.
 */
using System;
using System.Text;
using System.Linq;

using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.MessageHandler {
public class MessageHandler : MessageHandlerBase {
    protected int SPACING_CHAR_CONNECTION_RETRY = 1;
    /// <summary>
    /// Echo timer period handed to AsyncTimer.CreateTimer; at zero or below StartEchoTimer does
    /// nothing, so no timer resends or paces spaced characters.
    /// </summary>
    protected int ECHO_CHAR_CONNECTION_TIMEOUT;
    /// <summary>
    /// Received text not yet consumed by the hooks; emptied on connect and by ClearInputBuffer, and
    /// replaced by each non-null string a hook returns.
    /// </summary>
    private string _inputBuffer;
    private bool _hasSerialEcho;
    private bool _characterSpacing;
    /// <summary>
    /// Characters of the current spaced message still to send; SendNextSpacedChar removes one from
    /// the front each time.
    /// </summary>
    private string _spacedData;
    private AsyncTimer _echoTimer;
    private int _spacedTimeout;
    private int _spacedRetry;
    /// <summary>
    /// Last character sent in spacing mode, kept so EchoTimeOut can send it again.
    /// </summary>
    private char _spacedChar;

    protected CommsInterface _comms;

    public MessageHandler() {

    }
    /// <summary>
    /// Any previous transport has its handlers removed and is disconnected and disposed before the
    /// new one is attached, so the handler owns its transport and events from the old one stop
    /// arriving.
    /// </summary>
    public virtual void Initialize(CommsInterface comms) {
        this.DBG.d("Initialized message handler");

        base.Initialize();

        if (this._comms != null) {
            this._comms.onConnectionStatusChanged -= this._onConnectionStatusChanged;
            this._comms.onReceivedFromNetwork -= this.OnReceivedFromNetwork;
            this._comms.Disconnect();
            this._comms.Dispose();
        }

        this._comms = comms;
        this._comms.onConnectionStatusChanged += this._onConnectionStatusChanged;
        this._comms.onReceivedFromNetwork += this.OnReceivedFromNetwork;
    }

    /// <summary>
    /// The flags are set after the transport is attached and only affect later sends and receives.
    /// </summary>
    public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing) {
        this.Initialize(comms);
        this._hasSerialEcho = serialecho;
        this._characterSpacing = characterSpacing;
    }

    /// <summary>
    /// Detaches and disposes the transport the same way Initialize does for a replaced one.
    /// </summary>
    protected override void Dispose(bool disposing) {
        this.DBG.d("{0}.Dispose, _comms: {1}".Fmt(this.ToString() + "#" + this.GetHashCode().ToString("X8"), this._comms?.ToString()));
        if (this._comms != null) {
            this._comms.onConnectionStatusChanged -= this._onConnectionStatusChanged;
            this._comms.onReceivedFromNetwork -= this.OnReceivedFromNetwork;
            this._comms.Disconnect();
            this._comms.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs on every receive before normal parsing; a non-null return replaces the whole input
    /// buffer, null leaves it unchanged.
    /// </summary>
    protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent) {
        return null;
    }
    /// <summary>
    /// Called in a loop: null ends parsing, a non-null return becomes the new buffer and the hook
    /// is called again; more marks the current reply as incomplete, and async marks the parsed part
    /// as not answering the current message.
    /// </summary>
    protected virtual string OnHandleInput(string inputBuffer,
                                           MessageItem lastSent,
                                           out bool more,
                                           out bool async) {
        more = false;
        async = false;
        return null;
    }
    /// <summary>
    /// Runs on disconnect; a null return forces the retry path whatever retryLastSent says, a
    /// non-null return becomes the buffer.
    /// </summary>
    protected virtual string OnHandleInputOnClose(string inputBuffer,
                                                  MessageItem lastSent,
                                                  out bool retryLastSent) {
        retryLastSent = false;
        return null;
    }
    protected void ClearInputBuffer() {
        this._inputBuffer = "";
    }

    /// <summary>
    /// Chooses how to send by message type: raw byte[] as is, IByteEncodedMessage through
    /// ByteEncoding, HTTPMsg through ExtendedCommsInterface, and anything else as its ToString text
    /// through ENCODING, either whole or spaced.
    /// </summary>
    protected override void SendToNetwork(MessageItem msg) {
        if (this._comms == null) {
            this.DBG.w("Message sent before comms initialised: {0}, {1}".Fmt(msg, msg == null ? "" : msg.Message));
            return;
        }

        // In character-spacing mode the queue timer for text is started in the spaced branch below
        // instead, so it is not started twice.
        if (!msg.InhibitTimer) {
            if (!this._characterSpacing || msg.Message is byte[] || msg.Message is IByteEncodedMessage || msg.Message is HTTPMsg) {
                this.StartQueueTimer(msg.Timeout, msg.Retries);
            }
        }
        var ibm = msg.Message as IByteEncodedMessage;
        var msgData = msg.Message as byte[];
        // A message that is already a byte[] is sent as is, ahead of any byte encoding.
        if (msgData == null && ibm != null) {
            msgData = ibm.ByteEncoding;
        }
        if (msgData != null) {
            this.DBG.dbin("COMMS > ", msgData, "COMMS");
            this._comms.SendData(msgData);
        } else if (msg.Message is HTTPMsg) {
            this.DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
            (this._comms as ExtendedCommsInterface).SendData(msg.Message);
        } else if (!this._characterSpacing) {
            var bytes = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
            this.DBG.dbin("COMMS > ", bytes, "COMMS");
            this._comms.SendData(bytes);
        } else {
            var data = msg.Message.ToString();

            if (!msg.InhibitTimer) {
                this.StartQueueTimer(msg.Timeout, msg.Retries);
            }
            this.StartEchoTimer();

            // Only the first character is sent now. Each echoed reply, or without serial echo each
            // echo timeout, then releases the next one through SendNextSpacedChar. An empty message
            // string throws here.
            this._spacedChar = data[0];
            var charBytes = ENCODING.GetBytes(this._spacedChar.ToString().ToCharArray());
            this.DBG.dbin("COMMS > ", charBytes, "COMMS");
            this._comms.SendData(charBytes);

            // For "ABC", 'A' has just been sent and "BC" is kept for SendNextSpacedChar.
            this._spacedData = data.Substring(1);
            this._spacedTimeout = msg.Timeout;
            this._spacedRetry = msg.Retries;
        }
    }
    /// <summary>
    /// Old text is dropped so leftovers from a previous connection are not parsed as a reply.
    /// </summary>
    protected override void _connect() {
        this._inputBuffer = "";
        this._comms.Connect();
    }
    /// <summary>
    /// The echo timer is stopped first so it cannot resend a character after the transport closes.
    /// </summary>
    protected override void _disconnect() {
        if (this._echoTimer != null) {
            this._echoTimer.Stop();
        }
        this._comms.Disconnect();
    }

    protected override void OnConnectionStatusChanged(bool connected) {

        string revisedBuffer;
        MessageItem lastSent;
        bool retryCommand;
        if (!connected) {
            lastSent = this._currentMessage;
            retryCommand = false;
            revisedBuffer = null;
            this.callback("OnHandleInputOnClose", () => {
                revisedBuffer = this.OnHandleInputOnClose(this._inputBuffer, lastSent, out retryCommand);
            }, false);
            // A null result from the hook always means retry.
            if (revisedBuffer == null) {
                retryCommand = true;
            } else {
                this._inputBuffer = revisedBuffer;
            }

            // Retries are requeued only when a message was in flight at the moment of disconnect.
            if (this._currentMessage != null) {
                this.DBG.v("OnConnectionStatusChanged (false) {0}: {1} -> null".Fmt("_currentMessage", this._cm()));
                this._currentMessage = null;

                if (retryCommand) {
                    // Messages waiting for retry are moved back to the front of the main queue in
                    // their original order, so they are sent again first after reconnection.
                    int retryIndex = 0;
                    while (this._lstRetry.Count > 0) {
                        MessageItem m = this._lstRetry.First();
                        this._lstRetry.RemoveAt(0);
                        using (this._messagesLock.Acquire()) {
                            m.markAsQueued();
                            this._lstMessages.Insert(retryIndex++, m);
                        }
                    }
                }
            }
        }

        base.OnConnectionStatusChanged(connected);
    }

    /// <summary>
    /// The event handler only posts the work, so buffer parsing runs as a queued action.
    /// </summary>
    protected void OnReceivedFromNetwork(byte[] rxData) {
        this.requestQueueAction(() => this._onReceivedFromNetwork(rxData));
    }

    private void _onReceivedFromNetwork(byte[] rxData) {
        // Captured before parsing, so every hook call in this pass sees the message that was
        // current when the data arrived.
        MessageItem lastSent = this._currentMessage;
        this.DBG.dbin("COMMS < ", rxData, "COMMS");
        this._inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
        this.DBG.v("OnReceivedFromNetwork inputBuffer = " + this._inputBuffer, "INPUT_BUFFER");

        // With serial echo in spacing mode any received data counts as the echo: the resend timer
        // stops and the next character goes out.
        if (this._hasSerialEcho && this._characterSpacing) {
            this.StopEchoTimer();
            this.SendNextSpacedChar();
        }

        string revisedBuffer = null;
        this.callback("OnHandleSpecialCaseInput", () => {
            revisedBuffer = this.OnHandleSpecialCaseInput(this._inputBuffer, lastSent);
        }, false);

        if (revisedBuffer != null) {
            this._inputBuffer = revisedBuffer;
            this.DBG.v("_onReceivedFromNetwork special case, inputBuffer = " + this._inputBuffer, "INPUT_BUFFER");
        }

        // An empty buffer skips parsing and sends no next message.
        if (this._inputBuffer.Length > 0) {
            // If a hook changes the current message during parsing, the send of the next message
            // below is skipped.
            MessageItem startingTxMsg = this._currentMessage;
            bool handled = false;
            bool sendNext = true;
            bool tryAgain = false;

            revisedBuffer = this._inputBuffer;
            while (revisedBuffer != null) {
                bool more = false;
                bool moreComing = false;
                bool async = false;

                // Loop here while all input is processed.
                // We want to loop here out of recursion caution and to avoid the
                // Debug window writing extra messages
                try {
                    this._inCallback++;
                    this.DBG.v($"Starting callback OnHandleInput, level {this._inCallback}", "msgSync");
                    revisedBuffer = this.OnHandleInput(this._inputBuffer, lastSent, out more, out async);
                    moreComing = more;

                    if (revisedBuffer == null) {
                        this.DBG.d("_onReceivedFromNetwork nothing more to process (handled = " + handled.ToString()
                                    + ", moreComing = " + more.ToString() + ")");
                    } else {
                        // handled becomes true at the first result that is neither async nor
                        // flagged more, and then stays true for the rest of the loop.
                        if (!async && !handled) {
                            handled = !moreComing;
                        }
                        this._inputBuffer = revisedBuffer;
                        this.DBG.d("_onReceivedFromNetwork complete message, handled = " + handled.ToString()
                                    + " more = " + moreComing.ToString() + " async = " + async.ToString()
                                    + " input len = " + (this._inputBuffer == null ? 0 : this._inputBuffer.Length).ToString()
                                    + " inputBuffer = " + this._inputBuffer);
                    }
                } catch (Exception e) {
                    Janus.Debug.Debug.LogException(e);
                    this.DBG.e("Exception in OnReceivedFromNetwork: " + e.ToString());
                    this._inputBuffer = "";
                    revisedBuffer = null;
                    // With sendNext false the early return below is bypassed, so after an
                    // exception the next message is still sent.
                    sendNext = false;
                } finally {
                    this.DBG.v($"Completed callback OnHandleInput, level {this._inCallback}, sendNext: false", "msgSync");
                    this._inCallback--;
                }
            }

            // Returns unless the reply was complete and the current message is still the one in
            // flight when parsing began.
            if (sendNext) {
                if ((!handled) || (this._currentMessage != startingTxMsg)) {
                    return;
                }
            }

            // When DelayNextMessage returns true the next send is left to the base class.
            if (!this.DelayNextMessage()) {
                this.SendNextMessage();
            }
        }
    }

    /// <summary>
    /// A fresh timer replaces any running one on every call.
    /// </summary>
    private void StartEchoTimer() {
        if (this.ECHO_CHAR_CONNECTION_TIMEOUT > 0) {
            this.StopEchoTimer();

            this._echoTimer = new AsyncTimer("EchoTimer");
            this._echoTimer.Callback = this.EchoTimeOut;
            this._echoTimer.CreateTimer(this.ECHO_CHAR_CONNECTION_TIMEOUT);
        }
    }

    /// <summary>
    /// On echo timeout the same character is sent again and the timer is re-armed. This repeats
    /// until an echo arrives or the timer is stopped. Without serial echo the timer only spaces
    /// the characters, so the next one is sent instead.
    /// </summary>
    private void EchoTimeOut(AsyncTimer firedBy) {
        if (!this._hasSerialEcho) {
            this.SendNextSpacedChar();
            return;
        }
        // The timer is re-armed before the resend so another timeout follows if this echo is also
        // lost.
        this.StartEchoTimer();
        var bytes = ENCODING.GetBytes(this._spacedChar.ToString().ToCharArray());
        this._comms.SendData(bytes);
    }
    private void StopEchoTimer() {
        if (this._echoTimer != null) {
            this._echoTimer.Stop();
        }
    }
    /// <summary>
    /// The echo timer is re-armed only while characters remain after this one; for "BC", 'B' is
    /// sent with a timer, then 'C' is sent with none.
    /// </summary>
    private void SendNextSpacedChar() {
        this.DBG.d("_sendNextSpacedChar ");

        // Once the message is used up, further echoes or timeouts send nothing.
        if (this._spacedData != null && this._spacedData.Length > 0) {
            this._spacedChar = this._spacedData[0];
            this._spacedData = this._spacedData.Substring(1);

            if (this._spacedData != "") {
                this.StartEchoTimer();
            }

            var charBytes = ENCODING.GetBytes(this._spacedChar.ToString().ToCharArray());
            this._comms.SendData(charBytes);
        }
    }
}
}
