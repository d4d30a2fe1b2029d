using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Janus.Debug;
using Janus.ThreadSafe;
using Janus.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HttpStatusCode = Crestron.SimplSharp.Net.Http.HttpStatusCode;
using Janus.Timer;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Defines an item that is intended to be queued/awaited for expected response
    /// </summary>
    public class MessageItem : ICloneable
    {
        /// <summary>
        /// Overridable constructor
        /// </summary>
        public MessageItem() { }

        /// <summary>
        /// Core constructor for MessageItem
        /// </summary>
        /// <param name="message">Object representing the message to send (most commonly a string)</param>
        /// <param name="tag">Tag identifier for the message (used to queue grouped response handlers)</param>
        /// <param name="position">Where to place the tag of the message if queueing grouped response handlers</param>
        /// <param name="timeout">Time from send to consider response timed out (ms)</param>
        /// <param name="responseHandler">Function to execute when the response is received</param>
        /// <param name="retries">How many times to attempt retry before queueing timeout response (note: 0 allows for 1 send)</param>
        /// <param name="priority">Message priority - Note: Not applicable to non-queued message handler</param>
        public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler, int retries, int priority)
        {
            Message = message;
            Tag = tag;
            TagBlock = position;
            ResponseHandler = responseHandler;
            Retries = retries;
            Priority = priority;
            Timeout = timeout;
        }

        /// <summary>
        /// Copy constructor for MessageItem. Guarantees same values other than priority
        /// </summary>
        /// <param name="messageItem">MessageItem to copy from</param>
        public MessageItem(MessageItem messageItem)
            : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, 0) { InhibitTimer = messageItem.InhibitTimer; }

        /// <summary>
        /// Timeout and Retries of -1 mean unset; per the Retries note, -1 retries falls back to the
        /// queue default.
        /// </summary>
        public MessageItem(object message)
            : this(message, null, BlockTagsType.NONE, -1, null, -1, 0) { }

        public MessageItem(object message, int timeout)
            : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0) { }

        public MessageItem(object message, int timeout, int retries)
            : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0) { }

        public MessageItem(object message, string tag)
            : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0) { }

        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0) { }

        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0) { }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout)
            : this(message, tag, position, timeout, null, -1, 0) { }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries)
            : this(message, tag, position, timeout, null, retries, 0) { }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries, int priority)
            : this(message, tag, position, timeout, null, retries, priority) { }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler)
            : this(message, tag, position, timeout, responseHandler, -1, 0) { }

        public MessageItem(object message, object responseHandler)
            : this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0) { }

        #region Properties

        /// <summary>
		/// Message text/object value
		/// </summary>
		public Object Message { get; set; }

		/// <summary>
		/// Message tag used to separate/identify queued response
		/// </summary>
		public string Tag { get; set; }

		/// <summary>
		/// Time for response (for timeout functionality)
		/// </summary>
		public int Timeout { get; set; }

        /// <summary>
		/// Queues assigned tag to the beginning or end of the MessageItem upon being queued
		/// </summary>
		public BlockTagsType TagBlock { get; set; }

		/// <summary>
		/// Object implementation of ResponseExpectedWithFunction dictionary
		/// </summary>
		public Object ResponseHandler { get; set; }

        /// <summary>
		/// <para>Dictionary of expected replies for given message and their respective functions to be called</para>
		/// <para>Important: key is not case sensitive, unsupported parsing types will result in nothing</para>
		/// </summary>
		/// <code language="C#">
		/// MessageItem messageItem = new MessageItem();
		/// messageItem.ResponseExpectedWithFunction.Add("BLUE", (x) => Debug("BLUE", x));
		/// </code>
		public Dictionary<string, System.Action<string>> ResponseExpectedWithFunction { get { return ResponseHandler as Dictionary<string, System.Action<string>>; } set { ResponseHandler = value; } }

		/// <summary>
		/// Message priority
		/// </summary>
		public int Priority { get; set; } 
        #endregion

        /// <summary>
        /// Whether to inhibit the starting a new timer. This should be inhibited only if the message has already set
        ///  a timer and we are intentionally re-using it.
        /// </summary>
        public bool InhibitTimer;

        /// <summary>
        /// The number of message retries. Defaults to queue default if set to -1.
        /// </summary>
        public int Retries = -1;

        #region MessageHandlerQueued functions
        /// <summary>
        /// <para>Returns a "clone" of the message.</para>
        /// <para>In this case it is a full, unlinked copy.</para>
        /// </summary>
        public virtual object Clone()
        {
            return new MessageItem(this);
        }
        #endregion

        #region Queueed-message age methods
        long _queueTimestamp = -1;

        /// <summary>
        /// Mark the instance as having just been queued.
        /// </summary>
        public void markAsQueued()
        {
            // Local clock ticks; a clock change while queued shifts the reported age.
            _queueTimestamp = System.DateTime.Now.Ticks;
        }

        /// <summary>
        /// Get the age of an item that has been queued.
        /// </summary>
        /// <returns>The age, in seconds, of the item, or zero if the item has not been queued.</returns>
        public long getQueueAge()
        {
            if (_queueTimestamp < 0)
            {
                return 0;
            }
            // Whole seconds, truncated: 2.9 s gives 2.
            return (System.DateTime.Now.Ticks - _queueTimestamp) / TimeSpan.TicksPerSecond;
        }
        #endregion
    }
}
