using System;
using System.Collections.Generic;
using Janus.Comms;
using Janus.Timer;
using Janus.Utils;

namespace Janus.MessageHandler
{
  /**
   * Inherited MessageHandlerBase for communications handling of HTTP transactions
   */
  public class MessageHandlerHTTP : MessageHandlerBase
  {
    private HttpCommsInterface _comms;
    public MessageHandlerHTTP()
    {
    }

    /// <summary>
    /// Performs common initialization actions given a specific HttpCommsInterface
    /// class
    /// </summary>
    public virtual void Initialize(HttpCommsInterface comms)
		{
      this.DBG.d("Initialized message handler");
      base.Initialize();
      // Any earlier comms object is unhooked and disposed first, so handlers are never subscribed
      // twice. This handler then owns the new comms and disposes it on release.
      ReleaseComms();
      _comms = comms;
      _comms.onConnectionStatusChanged += _onConnectionStatusChanged;
      _comms.onReceivedFromServer += _onReceivedFromServer;
      _comms.onReceivedHttpError += _onReceivedHttpError;
    }

		protected override void Dispose(bool disposing)
		{
      if (disposing)
      {
        ReleaseComms();
      }
      base.Dispose(disposing);
		}

    protected void ReleaseComms()
    {
      if (_comms != null)
      {
        _comms.onConnectionStatusChanged -= _onConnectionStatusChanged;
        _comms.onReceivedFromServer -= _onReceivedFromServer;
        _comms.onReceivedHttpError -= _onReceivedHttpError;
        _comms.Dispose();
        _comms = null;
      }
    }

    #region MessageHandler Client Overrides

    /**
     * Called on a 300 level response code.  Derived classes
     * should implement
     */
    protected virtual void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
    {
      this.DBG.d("OnHttpRedirect: " + response.StatusCode);
    }

    /**
     * Called on a 400 level response code.  Derived classes
     * should implement
     */
    protected virtual void OnHttpClientError(MessageItem lastSent, HTTPResp response)
    {
      this.DBG.e("OnHttpClientError: " + response.StatusCode);
    }

    /**
     * Called on a 200 level response code.  Derived classes
     * should implement
     */
    protected virtual void OnHttpOk(MessageItem lastSent, HTTPResp response)
    {
      this.DBG.d("OnHttpOk");
    }

    /**
     * Called on a 500 level response code.  Derived classes
     * should implement
     */
    protected virtual void OnHttpServerError(MessageItem lastSent, HTTPResp response)
    {
      this.DBG.e("OnHttpServerError: "+response.StatusCode);
    }

    /**
     * Called when a general error is encountered in the HTTP client.  This can
     * be a timeout, some other socket error, or even a client error.  If the
     * URL is a relative link and we don't have a valid address base yet, it will
     * indicate an unresolved URL error.
     */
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
          foreach (KeyValuePair<string, string> h in request.Headers)
          {
            msg += h.Key + ": " + h.Value + "\r\n";
          }
        }
        if (request.Body != null && request.Body.Length > 0)
        {
          msg += "\r\n" + request.Body + "\r\n";
        }
      }
      this.DBG.e(msg + ": " + statusCode + ", " + content);
    }

    protected override void SendToNetwork(MessageItem msg)
		{
			int timeout = msg.Timeout;
			if (timeout == -1)
			{
				timeout = CONNECTION_TIMEOUT;
			}
			// With InhibitTimer set, no queue timer runs and only a response or an error frees the
			// queue.
			if (!msg.InhibitTimer)
			{
				StartQueueTimer(timeout, msg.Retries);
			}
			// The transport gets 1000 more than the queue timer, so QueueTimeOut fires first and
			// aborts the request itself.
			_comms.SendRequest((HTTPReq)msg.Message, timeout + 1000); // 1000 is to give it some extra time
		}

		protected override void QueueTimeOut(AsyncTimer firedBy)
		{
			if (_currentMessage != null)
			{
				// The pending request is aborted before the base class resends or gives up on it.
				_comms.AbortRequest((HTTPReq)_currentMessage.Message);
			}
			base.QueueTimeOut(firedBy);
		}

		/// <summary>
		/// Called by the MessageHandlerBase to establish connection.
		/// </summary>
		protected override void _connect()
		{
			_comms.Connect(); // Prepares the comms for transfer - nothing to do about success/failure here
		}

		protected override void _disconnect()
		{
			_comms.Disconnect();
		}
    #endregion

		/// <summary>
		/// A response counts only if its method and URL match the request in flight. Anything else
		/// is logged and dropped, and _currentMessage is left as it is, so the in-flight request
		/// keeps waiting for its own reply or its queue timeout.
		/// </summary>
		private void _onReceivedFromServer(HTTPResp response)
		{
			MessageItem lastSent = _currentMessage;
			HTTPReq lastRequest = (HTTPReq)(lastSent == null ? null : lastSent.Message);

			int status = response.StatusCode;

			if (lastRequest == null
				|| lastRequest.Method != response.Request.Method
				|| lastRequest.Url != response.Request.Url
			)
			{
				this.DBG.w("Unexpected asynchronous HTTP response: " + status + " to " + response.Request.Method + " " + response.Request.Url
					 + " could be response received after timeout");
				return;
			}

			// We have received a response to something, even if it's in error, so keep connection open
			NetworkResponseReceived();

			// sendNext is false because _currentMessage must be cleared, and the inter-message
			// delay applied, before the queue is woken.
			callback("OnHttp " + status, () =>
			{
				// Routes by status class. Example: 404 / 100 gives 4. 1xx is handled as OK, and
				// any other class (0, 600 and above) goes to OnGeneralError.
				switch ((int)Math.Floor((double)status / 100))
				{
					case 1:
					case 2:
						OnHttpOk(lastSent, response);
						break;

					case 3:
						OnHttpRedirect(lastSent, response);
						break;

					case 4:
						OnHttpClientError(lastSent, response);
						break;

					case 5:
						OnHttpServerError(lastSent, response);
						break;

					default:
						this.DBG.d("Unexpected HTTP response code: " + status);
						OnGeneralError(lastSent, response.Request, status, response.StatusMessage);
						break;
				}

			}, false);

			NetworkResponseReceived();
			this.DBG.v("OnReceivedFromServer _currentMessage " + _cm() + " -> null");
			_currentMessage = null;
			if (!DelayNextMessage())
				readyToSend();
		}

		private void _onReceivedHttpError(HTTPReq request, int statusCode, string content)
		{
			// Errors are not matched to a request, so every error clears whatever is in flight.
			callback("OnGeneralError", () =>
			{
				OnGeneralError(_currentMessage, request, statusCode, content);
			}, false);

			this.DBG.v("OnReceivedHttpError _currentMessage " + _cm() + " -> null");
			_currentMessage = null;
			if (!DelayNextMessage())
				readyToSend();
		}
	}
}
