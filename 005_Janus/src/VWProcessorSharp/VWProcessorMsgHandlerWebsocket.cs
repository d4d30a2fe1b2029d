/*
 * Relays websocket traffic for VWProcessorCS through the MessageHandler base. Outgoing items are
 * queued unchanged, and each non-empty input buffer is first marked as a network response and then
 * handed whole to the parent's OnCompleteWsMessageReceived.
 */
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.MessageHandler;


namespace VWProcessorSharp
{
    class VWProcessorMsgHandlerWebsocket : MessageHandler
    {
        private bool _disposed;
        protected static readonly Debug DBG = new Debug(typeof(VWProcessorMsgHandlerWebsocket).FullName);

        private VWProcessorCS _parent;

        public VWProcessorMsgHandlerWebsocket(VWProcessorCS parent)
        {

            _parent = parent;
            PING_TIME_PERIOD = 60000;
            ENCODING = BYTE_ENCODING;

        }

        internal void SendMessage(MessageItem messageItem)
        {

            AddMessage(messageItem);

        }

        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {

            more = false;
            async = false;

            // An empty or null buffer returns null and neither marks a response nor reaches the
            // parent.
            if ((inputBuffer == null) || (inputBuffer.Length == 0))
            {
                return null;
            }

            NetworkResponseReceived();

            _parent.OnCompleteWsMessageReceived(inputBuffer);

            return "";

        }

    }


}
