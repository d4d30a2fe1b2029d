using System;
using System.Collections.Generic;

namespace Janus.MessageHandler
{
	/// <summary>
	/// A message queued for sending, with its tag, timeout, retries and response handling.
	/// </summary>
	public class MessageItem : ICloneable
	{
		/// <summary>
		/// Set by no constructor but the copy one, so it is false unless assigned or copied.
		/// </summary>
		public bool InhibitTimer;

		public object Message { get; set; }
		public string Tag { get; set; }
		public int Timeout { get; set; }
		public BlockTagsType TagBlock { get; set; }
		public object ResponseHandler { get; set; }

		/// <summary>
		/// Returns null unless ResponseHandler holds exactly this dictionary type.
		/// </summary>
		public Dictionary<string, Action<string>> ResponseExpectedWithFunction
		{
			get {
				return ResponseHandler as Dictionary<string, Action<string>>;
			}
			set {
				ResponseHandler = value;
			}
		}

		public int Priority { get; set; }

		/// <summary>
		/// -1 is the value used when no retry count is given.
		/// </summary>
		public int Retries = -1;

		/// <summary>
		/// -1 means the message has not been queued yet; getQueueAge returns 0 for that state.
		/// </summary>
		private long _queueTimestamp = -1L;

		/// <summary>
		/// Constructor
		/// </summary>
		public MessageItem()
		{
		}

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
		/// The copy resets Priority to 0 and does not carry over the queue timestamp. Message and
		/// ResponseHandler references are shared, not duplicated.
		/// </summary>
		public MessageItem(MessageItem messageItem)
			: this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, 0)
		{
			InhibitTimer = messageItem.InhibitTimer;
		}

		/// <summary>
		/// Timeout and Retries of -1 are the values used when neither is given.
		/// </summary>
		public MessageItem(object message)
			: this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
		{
		}

		public MessageItem(object message, int timeout)
			: this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
		{
		}

		public MessageItem(object message, int timeout, int retries)
			: this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
		{
		}

		public MessageItem(object message, string tag)
			: this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
		{
		}

		public MessageItem(object message, string tag, int timeout)
			: this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
		{
		}

		public MessageItem(object message, string tag, int timeout, int retries)
			: this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
		{
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout)
			: this(message, tag, position, timeout, null, -1, 0)
		{
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries)
			: this(message, tag, position, timeout, null, retries, 0)
		{
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries, int priority)
			: this(message, tag, position, timeout, null, retries, priority)
		{
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler)
			: this(message, tag, position, timeout, responseHandler, -1, 0)
		{
		}

		public MessageItem(object message, object responseHandler)
			: this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0)
		{
		}

		public virtual object Clone()
		{
			return new MessageItem(this);
		}

		/// <summary>
		/// Record the time the message was queued
		/// </summary>
		public void markAsQueued()
		{
			_queueTimestamp = DateTime.Now.Ticks;
		}

		/// <summary>
		/// Seconds since the message was queued, or 0 if never queued
		/// </summary>
		public long getQueueAge()
		{
			if (_queueTimestamp < 0L)
			{
				return 0L;
			}
			// There are 10,000,000 ticks per second. Integer division truncates, so 2.9 s gives 2.
			// Local clock changes can skew the result or make it negative.
			return (DateTime.Now.Ticks - _queueTimestamp) / TimeSpan.TicksPerSecond;
		}
	}
}
