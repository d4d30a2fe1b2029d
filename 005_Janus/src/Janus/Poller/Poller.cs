using System;
using System.Collections.Generic;
using System.Linq;

using Janus.Debug;
using Janus.Utils;

namespace Janus.Poller
{

	/// <summary>
	/// This is the class that implements a class for polling the host for information either regularly
	/// or once off.
	/// Poll requests can be arranged into two queues - one for high priority 
	/// requests ie. upgrading or requesting sources, and one for low priority polls
	/// that contain items that dont change often - ie. the device name.
	/// High priority requests get priority over low priority requests by a ratio of 10:1
	/// in favour of the high priority polls.
	/// </summary>
	public class Poller : IDisposable
	{
		/// <summary>
		/// Returns the total size of the polller queues (High and Low priority polls).
		/// </summary>
		public int Count {
			get {
				// Includes disabled items, so this is not the number of messages still to send.
				return (intPollQueue [PRIORITY_HIGH].Count +
				intPollQueue [PRIORITY_LOW].Count);
			}
		}

		private int _highCount = 0;
		private bool _pollCycleComplete;

		// Internal use constants
		public static int PRIORITY_HIGH = 0;
		/// <summary>
		/// Priority values double as indexes into the two queue arrays, so they must stay 0 and 1.
		/// </summary>
		public static int PRIORITY_LOW  = 1;
		public static int POLL_DISABLE  = 1;
		public static int POLL_SINGLE   = 2;
		public static int POLL_REPEAT   = 3;

        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Poller).FullName);

		/// <summary>
		/// After the first full cycle, up to this many high priority polls go out for each low
		/// priority one, 10:1 by default.
		/// </summary>
		private int _standardWeighting = 10;
		/// <summary>
		/// Before the first cycle completes only one high poll goes out between low polls, so
		/// start-up covers both queues evenly.
		/// </summary>
		private int _weighting = 1;
		private bool _pollAllHigh = false;

		private List<PollMessageItem>[] intPollQueue = new List<PollMessageItem>[]{
			new List<PollMessageItem>(),new List<PollMessageItem>()
		};


		private PollData[] _pollData = new PollData[]{
			new PollData(),new PollData()
		};

		private Janus.Utils.Sync _pollerLock = new Janus.Utils.Sync();

		public Poller()
		{
		}

		public Poller(int standardWeighting, int initialWeighting):this(standardWeighting, initialWeighting, false){}
		public Poller(int standardWeighting, int initialWeighting, bool pollAllHigh)
		{
			// Zero for either weighting falls back to the defaults, 10 and 1.
			_standardWeighting = (standardWeighting==0)?10:standardWeighting;
			initialWeighting   = (initialWeighting==0)?1:initialWeighting;
			_weighting         = initialWeighting;
			_pollAllHigh       = pollAllHigh;
		}

		/// <summary>
		/// Frees resources associated with the polling queue object.
		/// </summary>
		public void Dispose()
		{
			// Take yourself off the Finalization queue 
			// to prevent finalization code for this object
			// from executing a second time.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected virtual function that actually does the work of disposing the 
		/// object.
		/// </summary>
		/// <param name="disposing">If disposing equals true, the method has been called directly
		/// or indirectly by a user's code. Managed and unmanaged resources
		/// can be disposed.
		/// If disposing equals false, the method has been called by the 
		/// runtime from inside the finalizer and you should not reference 
		/// other objects. Only unmanaged resources can be disposed.</param>
		public virtual void Dispose(bool disposing)
		{

			// After disposal the lock is null, so any later Add, Remove or Clear throws inside the
			// try and again in its finally.
			if(_pollerLock != null) {
				_pollerLock.Dispose();
				_pollerLock = null;
			}
		}

		/// <summary>
		/// Clears all poll messages from both the high and low priority poll queues.
		/// </summary>
		public void Clear ()
		{
			try {
				_pollerLock.Lock ();
				DBG.d ("Clear : Removing all items");

				for (int qPriority = PRIORITY_HIGH; qPriority <= PRIORITY_LOW; qPriority++) {
					intPollQueue [qPriority].Clear ();
					_pollData [qPriority].Index     = -1;
					_pollData [qPriority].LastIndex = -1;
					_pollData [qPriority].Retired   = 0;
					_pollData [qPriority].DoneAll   = false;
				}
			} catch (Exception ex) {
				DBG.e (String.Format ("Poller.Clear: catch threadsafe exception  ::  {0}", ex.ToString ()));
			} finally {
				_pollerLock.Unlock ();
			}
		}

		/// <summary>
		/// Given the tag of an item, remove it from the high or low priority queue or both.
		/// </summary>
		/// <param name="tag">Item tag to remove</param>
		public void Remove (string tag)
		{
			try {
				_pollerLock.Lock ();

				DBG.d (String.Format ("Clear : Removing {0}", tag));

				for (int qPriority = PRIORITY_HIGH; qPriority <= PRIORITY_LOW; qPriority++) {

					List<PollMessageItem> q = intPollQueue [qPriority];
					PollData pd = _pollData [qPriority];

					// The index only moves forward when nothing is removed, since RemoveAt shifts
					// the next item into slot i.
					for (int i = 0; i < q.Count (); ) {

						PollMessageItem item = q [i];

						// Only check if tag has been supplied.
						if (tag != null && item.Tag != tag)  {
							i++;
							continue;
						}

						if (item.Repeat == POLL_DISABLE) {
							pd.Retired--;
						}

						q.RemoveAt (i);

						// Shifting the cursors down keeps them on the same items after removal;
						// for example removing item 1 with Index 3 leaves Index 2, so the next
						// poll is not skipped.
						if (pd.Index >= i && pd.Index >= 0) {
							pd.Index--;
						}

						if (pd.LastIndex >= i && pd.LastIndex >= 0) {
							pd.LastIndex--;
						}
					}
				}
			} catch (Exception ex) {
				DBG.e (String.Format ("Poller.Remove: catch threadsafe exception  ::  {0}", ex.ToString ()));
			} finally {
				_pollerLock.Unlock ();
			}
		}

		/// <summary>
		/// Allows you to change a 'Tag''s repeat status. eg change a 'Tag' from being
		/// disabled to repeating or single.
		/// </summary>
		public bool ChangeMessageRepeatMode(string tag, int priority, int newMode) {

			bool found = false;
			try {
				_pollerLock.Lock();
				DBG.d(string.Format("ChangeMessageRepeatMode : Tag {0} - {1}",tag,newMode));

				// Only the first item with this tag is changed; Add keeps tags unique within a
				// queue.
				int index = intPollQueue[priority].FindIndex(m => m.Tag == tag);
				if(index != -1) {

					var item = intPollQueue[priority][index];

					// Are we adjusting the 'retired count' 
					if(item.Repeat == POLL_DISABLE && newMode != POLL_DISABLE) {
						_pollData[priority].Retired--;
					} else if(item.Repeat != POLL_DISABLE && newMode == POLL_DISABLE) {
						_pollData[priority].Retired++;
					}

					item.Repeat = newMode;
					DBG.d(string.Format("ChangeMessageRepeatMode : Done : Tag {0}",tag));
					found = true;
				} else {
					DBG.d(string.Format("ChangeMessageRepeatMode : Failed : Could not find Tag: {0}",tag));
				}
			} catch(Exception ex) {
				DBG.e(string.Format ("Poller.ChangeMessageRepeatMode: catch threadsafe exception  ::  {0}",ex.ToString()));
			} finally {
				_pollerLock.Unlock ();
			}

			return found;
		}

		/// <summary>
		/// Allows you to change a 'Tag''s repeat status. eg change a 'Tag' from being
		/// disabled to repeating or single.
		/// </summary>
		public bool ChangeMessageRepeatMode (string tag, int newMode)
		{

			// Both queues are searched; the result is true if either held the tag.
			var foundHigh = ChangeMessageRepeatMode (tag, PRIORITY_HIGH, newMode);
			var foundLow = ChangeMessageRepeatMode (tag, PRIORITY_LOW, newMode);

			return foundHigh || foundLow;

		}

		/// <summary>
		/// Returns the number of poll items in the high priority queue - some of which may be
		/// disabled and wont be sent with poll messages.
		/// </summary>
		/// <returns></returns>
		public int HighPriorityQueueCount ()
		{
			return intPollQueue [PRIORITY_HIGH].Count;
		}

		/// <summary>
		/// Returns the number of poll items in the low priority queue - some of which may be
		/// disabled and wont be sent with poll messages.
		/// </summary>
		/// <returns></returns>
		public int LowPriorityQueueCount ()
		{
			return intPollQueue [PRIORITY_LOW].Count;
		}

		/// <summary>
		/// Add an item to one of the two poll queues - either the high or low priority queue,
		/// to be sent at the next poll. The priority determines which queue the item is added
		/// to. If the 'tag' already exists in the queue, then it is removed and re-added at the
		/// end of the queue - ie. it replaces it.
		/// </summary>
		/// <param name="messageItem">Message to be sent on poll</param>
		/// <param name="tag">Tag used to identify/remove this item in the future</param>
		/// <param name="priority">Sets the priority ie. high or low - either Poller.PRIORITY_HIGH or Poller.PRIORITY_LOW</param>
		/// <param name="repeat">Sets the repeat option ie. poll once, poll repeatedly, or disables polling - either POLL_DISABLE, POLL_SINGLE or POLL_REPEAT.</param>
        public void Add(Janus.MessageHandler.MessageItem messageItem, string tag, int priority, int repeat)
        {
            
            // Range check the priority arg.
            if (priority < PRIORITY_HIGH)
            {
                priority = PRIORITY_HIGH;
            }
            else if (priority > PRIORITY_LOW)
            {
                priority = PRIORITY_LOW;
            }

            try
            {
                _pollerLock.Lock();
                List<PollMessageItem> q = intPollQueue[priority];
                PollData pd = _pollData[priority];


                PollMessageItem newPollItem = new PollMessageItem(messageItem, tag, priority, repeat);

                // Search through the queue to see if the tag has been previously added to the queue
                // In which case we want to remove and re-add it to the queue 
                // (just cant throw it away as we dont know if the body or headers of the http have
                // changed.
                int index = q.FindIndex(m => m.Tag == newPollItem.Tag);

                // Taken before the queue changes: if the round was set to end at the old last
                // item, it is moved to end at the new last item.
                bool adjustLastIndex = pd.LastIndex == q.Count() - 1; // are we going to add a new item at the end of the queue.

                if (index >= 0)
                {
                    PollMessageItem itemInOldQ = q[index];
                    DBG.d("Add : Queue Contains " + newPollItem.Tag + " - Removing Item from Queue and adding New Item");

                    // Removing a disabled copy must undo its Retired count before the new item is
                    // counted.
                    if (itemInOldQ.Repeat == POLL_DISABLE)
                    {
                        pd.Retired--;
                    }

                    q.RemoveAt(index);
                }


                // Insert new poll request at end of queue
                q.Add(newPollItem);

                // if new item is a 'Disable' - adjust the count of retired items
                // so we know how many there are.
                if (repeat == POLL_DISABLE)
                {
                    pd.Retired++;
                }

                // Move the 'LastIndex' to the end, as we will be polling again from the
                // top, if our last index was the last item.
                if (adjustLastIndex)
                {
                    pd.LastIndex = (q.Count() - 1);
                }

            }
            catch (Exception ex)
            {
                DBG.e(String.Format("Poller.Add: catch threadsafe exception  ::  {0}", ex.ToString()));
            }
            finally
            {
                _pollerLock.Unlock();
            }


		}

		/// <summary>
		/// Returns the next Poll request that needs to be sent to the host. Used for some things like passthru, where
		/// the caller wants to capture the response before going onto the next poll - otherwise GetNextPollMessages()
		/// might be better to use.
		/// </summary>
		/// <returns>A polling request - normally or a host should be polled</returns>
		public PollMessageItem GetNextPollMessage()
		{
			// make sure single call to netxpollmessage does not attract the low priority ones.
			bool wasPollAllHigh=_pollAllHigh;
			_pollAllHigh = false;
			List<PollMessageItem> pollMessages = GetNextPollMessages();
			_pollAllHigh =wasPollAllHigh;

            PollMessageItem pollMessageItem;

            if (pollMessages.Count() == 0) {
                pollMessageItem = null;
            } else {
                pollMessageItem = pollMessages[0];
            }

            return pollMessageItem;
		}

		/// <summary>
		/// Returns a list of poll requests from the poll items unless polling alot of 
		/// high priority requests.
		/// </summary>
		/// <returns>A list of PollMessageItem containing messages usually high priority messages for host.</returns>
		public List<PollMessageItem> GetNextPollMessages()
		{
			// Taken for the whole fetch, since Add, Remove and Clear change the queues and cursors.
			try {
				_pollerLock.Lock ();
				// -----------------------------
				// Determine which priority queue to look at: ie. 10:1 its 1:1 if there are no high priority
				// requests.
				List<PollMessageItem> hq = intPollQueue[PRIORITY_HIGH];
				PollData hp = _pollData[PRIORITY_HIGH];

				// High is chosen when the low queue is empty, or when high has sendable items and
				// fewer than the weighting have gone out since the last low poll. With weighting 10
				// that gives ten highs, then one low.
				int qPriority = ((intPollQueue [PRIORITY_LOW].Count == 0)
					|| (((hq.Count - hp.Retired) > 0) && (_highCount < (_weighting))))
				? PRIORITY_HIGH : PRIORITY_LOW;

				// Get the next n High/Low priority items to send - based on the '_weighting' variable, which
				// changes when we have reached a 10 high priority polls. Only one low priority poll will 
				// be sent unless all items in the high priority queue will be polled (_pollAllHigh == true)
				// for instance when displaying display names or layouts.
				List<PollMessageItem> message = new List<PollMessageItem>();
				bool cycleComplete = false;

				List<PollMessageItem> q = intPollQueue[qPriority];
				PollData pd = _pollData[qPriority];

				if (qPriority == PRIORITY_HIGH && _pollAllHigh == true) {
					// Variable needs to be set to True When the higher priority poll
					// should request all high priority poll items. For instance if the
					// device was just discovered, and we want all the details that are in the
					// high priority queue.

					pd.Index = -1;
					pd.DoneAll = false;

					do {
						bool cCompleteTemp;
						PollMessageItem nextItem = _nextItem (q, pd, out cCompleteTemp);
						if (nextItem != null) {
							message.Add (nextItem);
						}

						cycleComplete |= cCompleteTemp;
					} while(pd.DoneAll == false && cycleComplete == false);
					
					_highCount = _highCount + 1;

				} else {
					// Get the next item from the list.
					bool cCompleteTemp;
					PollMessageItem nextItem = _nextItem (q, pd, out cCompleteTemp);
					if (nextItem != null) {
						message.Add (nextItem);
					}

					cycleComplete = cCompleteTemp;

					if(qPriority == PRIORITY_LOW) {
						_highCount = 0;
					} else {
						_highCount = _highCount + 1;
					}
				}

				if (cycleComplete) {
					_pollCycleComplete=true;
					// The ratio goes from its start-up value to the standard one after the first full
					// cycle and stays there.
					_weighting = _standardWeighting;
				}

				return message;
			} finally {
				_pollerLock.Unlock ();
			}
		}

		private PollMessageItem _nextItem (List<PollMessageItem> queue, PollData data, out bool cycleComplete)
		{
			PollMessageItem item = null;

			// Nothing sendable: no item is returned, but the cycle check still runs so an empty
			// queue cannot block cycle completion.
			if (queue.Count() - data.Retired == 0) {
				cycleComplete = _checkCycleComplete ();
			} else {
				cycleComplete = false;

				do {

					// Wraps round to the start; for example Index 4 in a 5-item queue goes to 0.
					data.Index = (data.Index == queue.Count () - 1) ? 0 : data.Index + 1;
					item = queue [data.Index];

					// check if we have done all of the items in the queue
					// some may be disabled! With no end marker (-1, as after every item retired)
					// the round ends at the last item.
					if (data.Index == (data.LastIndex < 0 ? queue.Count () - 1 : data.LastIndex)) {
						data.DoneAll = true;
						cycleComplete = _checkCycleComplete ();
					}

				} while(item.Repeat == POLL_DISABLE);
            }

			// if we are supposed to change the poll to 'disabled' after we have queried it once
			// do it here
			// hence the poll is single so next time the poll loop comes round we will skip over it.
			if (item != null && item.Repeat == POLL_SINGLE) {
				item.Repeat = POLL_DISABLE;
              	data.Retired++;

				// If *all* are retired then stop the cycle;
				if (data.Retired == queue.Count ()) {
					data.Index = -1;
					data.LastIndex = -1;
				} else if(data.Index == data.LastIndex) {
					// the index will be one below the value set in polldata.Index so
					// so need to adjust it (dont want to adjust PollData.Index)
					do {
						data.Index = (data.Index > 0) ? data.Index - 1 : queue.Count () - 1;
					} while(queue [data.Index].Repeat == POLL_DISABLE);
					data.LastIndex = data.Index;
				}
			}

			DBG.v ("item: " + item + " q.index: " + data.Index + " .lastIndex: " + data.LastIndex+ " .retired: " + data.Retired + " .doneAll: " + data.DoneAll + " cycleComplete: " + cycleComplete);

			return item;
		}

		/// <summary>
		/// A cycle is complete only when each queue has finished its round or has nothing to send;
		/// then each queue's end marker becomes its current position.
		/// </summary>
		private bool _checkCycleComplete() {
			bool cycleComplete = true;
			for (int qPriority = PRIORITY_HIGH; qPriority <= PRIORITY_LOW; qPriority++) {
				cycleComplete = cycleComplete && 
				(_pollData [qPriority].DoneAll
					|| (intPollQueue [qPriority].Count () - _pollData [qPriority].Retired) == 0);
			}
			if (cycleComplete) {
				for (int qPriority = PRIORITY_HIGH; qPriority <= PRIORITY_LOW; qPriority++) {
					_pollData [qPriority].LastIndex = _pollData [qPriority].Index;
					_pollData [qPriority].DoneAll = false;
				}
			}
			return cycleComplete;
		}

		/// <summary>
		/// Reading this clears the flag, so each completed cycle is reported only once.
		/// </summary>
		public bool PollCycleComplete ()
		{
			bool res = _pollCycleComplete;
			_pollCycleComplete = false;
			return res;
		}

		/// <summary>
		/// Returns the 'Tag''s of all of the items on both priority queues - helpful for debugging
		/// to see were we our queues.
		/// </summary>
		public void Report ()
		{
			DBG.d ("Poll Queue Report");
			DBG.d ("-----------------");

			if (intPollQueue [Poller.PRIORITY_HIGH].Count > 0) {
				DBG.d ("High Priority");
				intPollQueue [Poller.PRIORITY_HIGH].ForEach (m => DBG.d(m.ToString ()));
			}


			if (intPollQueue [Poller.PRIORITY_LOW].Count > 0) {
				DBG.d ("Low Priority");
				intPollQueue [Poller.PRIORITY_LOW].ForEach (m => DBG.d (m.ToString ()));
			}

		}
	}
}
