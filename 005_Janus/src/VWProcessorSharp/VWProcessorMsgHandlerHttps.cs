/*
 * Sends HTTP requests for its parent VWProcessorCS through the MessageHandlerHTTP base and passes
 * the responses back to it. SendMessage builds an HTTPReq, adds headers and a body when given, and
 * queues it with a tag. Successful responses, 302 redirects and all server errors hand the sent
 * item and the response body to the parent. Client errors are only logged. Polling is a one-shot
 * 60000 timer that each SendNextPoll restarts, and when it fires the parent is asked to send a
 * heartbeat.
 */
using Crestron.SimplSharp;
using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Timer;
using System.Collections.Generic;

namespace VWProcessorSharp
{
    class VWProcessorMsgHandlerHttps : MessageHandlerHTTP
    {
        private bool _disposed;
        protected static readonly Debug DBG = new Debug(typeof(VWProcessorMsgHandlerHttps).FullName);

        private VWProcessorCS _parent;
        AsyncTimer _pollTimer;

        public VWProcessorMsgHandlerHttps(VWProcessorCS parent)
        {

            _parent = parent;
            PING_TIME_PERIOD = 0;
            ENCODING = BYTE_ENCODING;

            DELAY_BETWEEN_MESSAGES = 500;

        }

        internal void SendMessage(string method, string url, string tag, string body, Dictionary<string, string> headers)
        {

            HTTPReq req;
            // With no headers, the two-argument HTTPReq constructor is used.
            if ((headers != null))
            {
                req = new HTTPReq(method, url, headers);
            }
            else
            {
                req = new HTTPReq(method, url);
            }
            if ((body != null))
            {
                req.Body = body;
            }

            // The tag stays with the message and comes back as lastSent in the response callbacks.
            MessageItem msg = new MessageItem(req, tag);
            AddMessage(msg);

        }

        protected override void SendNextPoll()
        {

            DBG.v("http sendnextpoll createtimer");

            // The previous timer is stopped before it is replaced, so only one poll timeout is
            // ever pending. The heartbeat fires only if SendNextPoll is not called again within
            // the period.
            if ((_pollTimer != null))
            {
                _pollTimer.Stop();
            }

            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            _pollTimer.CreateTimer(60000);

        }

        void PollTimeOut(AsyncTimer firedBy)
        {

            DBG.v("_pollTimeOut()");
            // The timer is cleared before the heartbeat, so the next SendNextPoll creates a new
            // one.
            if ((_pollTimer != null))
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }

            _parent.MessageSendHeartbeat();

        }

        protected override void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
        {
            DBG.v("OnHttpRedirect: " + response.StatusCode.ToString());

            switch (response.StatusCode)
            {

                // Only 302 is forwarded to the parent; any other redirect status is just logged.
                case 302: // Found
                    _handleResponse(lastSent, response);
                    break;
            }
        }
        protected override void OnHttpClientError(MessageItem lastSent, HTTPResp response)
        {
            DBG.v("OnHttpClientError: " + response.StatusCode.ToString());
        }
        protected override void OnHttpOk(MessageItem lastSent, HTTPResp response)
        {
            DBG.v("OnHttpOk");
            _handleResponse(lastSent, response);
        }
        protected override void OnHttpServerError(MessageItem lastSent, HTTPResp response)
        {
            DBG.v("OnHttpServerError: " + response.StatusCode.ToString());
            switch (response.StatusCode)
            {

                // A 503 and every other server error are both forwarded to the parent in the same
                // way.
                case 503: // Service Unavailable
                    _handleResponse(lastSent, response);
                    break;

                default:
                    _handleResponse(lastSent, response);
                    break;
            }
        }
        protected override void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content)
        {
        }

        protected void _handleResponse(MessageItem lastSent, HTTPResp response)
        {
            // The parent receives only the body, together with the sent item, whose tag identifies
            // the request.
            _parent.OnCompleteHttpMessageReceived(lastSent, response.getBody());
        }

        protected override void Dispose(bool disposing)
        {

            DBG.d("Dispose( " + disposing.ToString() + " )");

            // The flag ensures the timer is stopped only once, but base.Dispose runs on every
            // call.
            if ((!_disposed))
            {

                _disposed = true;

                if ((_pollTimer != null))
                {
                    _pollTimer.Stop();
                    _pollTimer = null;
                }

            }

            base.Dispose(disposing);


        }


    }


}
