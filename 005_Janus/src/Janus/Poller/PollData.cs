using System;

namespace Janus.Poller
{
	/// <summary>
	/// Position and state of a single poll queue.
	/// </summary>
	internal class PollData
	{
		/// <summary>
		/// Count of items in the queue whose Repeat is POLL_DISABLE; Count minus Retired is how
		/// many can still be sent.
		/// </summary>
		public int Retired;
		public bool DoneAll;
		/// <summary>
		/// -1 means nothing sent yet, so the next step wraps to item 0.
		/// </summary>
		public int Index = -1;
		/// <summary>
		/// Index at which the current round through this queue is treated as done.
		/// </summary>
		public int LastIndex = -1;

		public PollData()
		{
		}
	}
}
