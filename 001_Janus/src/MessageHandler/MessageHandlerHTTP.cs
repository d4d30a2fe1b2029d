/*
 * Drives queued HTTP requests through an HttpCommsInterface. The base class hands each MessageItem
 * to SendToNetwork, which arms the queue timer and sends the HTTPReq. Replies arrive through the
 * comms events: a reply is matched to _currentMessage by method and URL, then dispatched by status
 * class to overridable hooks. After that, the current message is cleared and readyToSend is called
 * unless DelayNextMessage returns true. A timeout aborts the in-flight request before the base
 * timeout handling runs. Initialize must be called before sending, since _comms starts null.
 */
using Janus.Comms;
using Janus.Debug;
using System.Collections.Generic;
using System;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Queued HTTP Message Handler
    /// </summary>
    public class MessageHandlerHTTP : MessageHandlerBase
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(MessageHandlerHTTP).FullName);

        /// <summary>
        /// Null until Initialize runs; ReleaseComms unsubscribes from it and disposes it.
        /// </summary>
        HttpCommsInterface _comms;

        public MessageHandlerHTTP()
        {
        }

        public virtual void Initialize(HttpCommsInterface comms)
        {
            DBG.d("Initialized message handler");
            Initialize();
            // Any previous comms object is unhooked and disposed before the new one is subscribed,
            // so a second Initialize call does not leave duplicate handlers or an orphaned
            // connection.
            ReleaseComms();
            _comms = comms;
            _comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
            _comms.onReceivedFromServer += new ReceivedFromHTTPEventHandler(OnReceivedFromServer);
            _comms.onReceivedHttpError += new ErrorFromHTTPEventHandler(OnReceivedHttpError);
        }

        protected override void Dispose(bool disposing)
        {
            // The comms object is released only on explicit disposal.
            if (disposing)
            {
                ReleaseComms();
            }
        }

        protected void ReleaseComms()
        {
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
                _comms.onReceivedFromServer -= OnReceivedFromServer;
                _comms.onReceivedHttpError -= OnReceivedHttpError;
                _comms.Dispose();
                _comms = null;
            }
        }

        protected virtual void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpRedirect: " + response.StatusCode);
        }
        protected virtual void OnHttpClientError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpClientError: " + response.StatusCode);
        }
        protected virtual void OnHttpOk(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpOk");
        }
        protected virtual void OnHttpServerError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpServerError: " + response.StatusCode);
        }
        protected virtual void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content)
        {
            string msg;
            if (request == null)
            {
                msg = "New OnGeneralError with no current request";
            }
            else
            {
                msg = "New OnGeneralError for " + request.Method + " " + request.Url + "\r\n";
                if (request.Headers != null)
                {
                    foreach (KeyValuePair<string, string> header in request.Headers)
                    {
                        // Authorization and Cookie header values, matched case-insensitively, are
                        // masked so that credentials do not reach the log.
                        bool secret = string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(header.Key, "Cookie", StringComparison.OrdinalIgnoreCase);
                        msg += header.Key + ": " + (secret ? "***" : header.Value) + "\r\n";
                    }
                }
                if (request.Body != null && request.Body.Length > 0)
                {
                    msg += "\r\n" + request.Body + "\r\n";
                }
            }
            DBG.e(msg + ": " + statusCode + ", " + content);
        }

        protected override void SendToNetwork(MessageItem msg)
        {
            int timeout = msg.Timeout;
            // A timeout of -1 means the message has no timeout of its own, so the base's
            // CONNECTION_TIMEOUT is used instead.
            if (timeout == -1)
            {
                timeout = CONNECTION_TIMEOUT;
            }

            //Should not need this as set by HTTP Comms Timeout
            if (!msg.InhibitTimer) { StartQueueTimer(timeout, msg.Retries); }
            // The comms layer gets one second more than the queue timer, so the queue timer
            // normally fires first and QueueTimeOut aborts the request; e.g. a timeout of 5000
            // gives the comms layer 6000. With InhibitTimer set, only the comms timeout applies.
            _comms.SendRequest((HTTPReq)msg.Message, timeout + 1000);
        }

        protected override void QueueTimeOut(AsyncTimer firedBy)
        {
            if (_currentMessage != null)
            {
                // The abort happens before the base runs, while _currentMessage still refers to
                // the in-flight request.
                _comms.AbortRequest((HTTPReq)_currentMessage.Message);
            }
            base.QueueTimeOut(firedBy);
        }

        protected override void _connect()
        {
            _comms.Connect();
        }

        protected override void _disconnect()
        {
            _comms.Disconnect();
        }

        protected void OnReceivedFromServer(HTTPResp response)
        {

            // Held in a local because the callback lambda needs it after the field is set to null
            // further down.
            MessageItem lastSent = _currentMessage;
            HTTPReq request = (HTTPReq)(lastSent != null ? lastSent.Message : null);
            int status = response.StatusCode;
            // Matching uses only method and URL. A reply arriving with no current message, e.g.
            // one that arrives after a timeout, is logged and dropped without touching the queue.
            if (request == null || request.Method != response.Request.Method || request.Url != response.Request.Url)
            {
                DBG.w("Unexpected asynchronous HTTP response: " + status + " to " + response.Request.Method + " " + response.Request.Url + " could be response received after timeout");
                return;
            }
            NetworkResponseReceived();
            callback("OnHttp " + status, () =>
            {
                // Dividing by 100 and flooring picks the status class: 204 gives 2 and goes to
                // OnHttpOk, 404 goes to OnHttpClientError. Anything outside 100-599, such as 0, 99
                // or 600, goes to OnGeneralError.
                switch ((int)Math.Floor(((double)status) / 100))
                {
                    case 1:
                    case 2:
                        OnHttpOk(lastSent, response);
                        break;
                    case 3:  // 300 - 399 Redirect
                        OnHttpRedirect(lastSent, response);
                        break;
                    case 4:  // 400 - 499 Client Error
                        OnHttpClientError(lastSent, response);
                        break;
                    case 5:  // 500 - 599 Server Error
                        OnHttpServerError(lastSent, response);
                        break;
                    default:
                        DBG.d("Unexpected HTTP response code: " + status);
                        OnGeneralError(lastSent, response.Request, status, response.StatusMessage);
                        break;
                }
            }, false);

            NetworkResponseReceived();

            // Every matched status, including 4xx and 5xx, ends the current message here.
            _currentMessage = null;
            if (!DelayNextMessage())
            {
                readyToSend();
            }
        }
        protected void OnReceivedHttpError(HTTPReq request, int statusCode, string content)
        {
            // No method or URL check is made here. The lambda reads the _currentMessage field when
            // it runs rather than a captured copy, and the field is cleared on the line below.
            callback("OnGeneralError", () =>
            {
                OnGeneralError(_currentMessage, request, statusCode, content);
            }, false);

            _currentMessage = null;
            if (!DelayNextMessage())
            {
                readyToSend();
            }
        }


    }
}
