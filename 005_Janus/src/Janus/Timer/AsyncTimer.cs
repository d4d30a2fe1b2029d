using System;
using System.Collections.Generic;
using System.Linq;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Timer {
	/// <summary>
	/// Receives the timer that fired so a callback can Stop or re-arm it.
	/// </summary>
	public delegate void TimerCallback(AsyncTimer timer);

	/// <summary>
	/// This timer is a replacement for the Timer class that is a drop-in replacement for the
	/// one provided by Crestron.  Crestron timers can only be delayed by small amounts (max ~100mS)
	/// which is not sufficient for most composite applications.  This distributes fast timers (delay or
	/// repeat below one second) into a fast timer queue and slower timers into a slow timer queue, each
	/// driven by a single underlying system timer.
	///
	/// Typical usage:
	///
	/// 1.   Instantiate a timer
	/// private AsyncTimer _timer = new AsyncTimer();
	///
	/// 2.   Set it up using CreateTimer() and CreateTimerWithRepeat()
	///
	/// private readonly AsyncTimer _timer = new AsyncTimer();
	/// const long PERIODIC_CHECK = 60*1000; // milliseconds
	/// private void c_Periodic(AsyncTimer timer) {
	///   _timer.CreateTimerWithRepeat(PERIODIC_CHECK,0);
	///   DoStuff();
	/// }
	///
	/// 3.   Set the callback (before creating the timer)
	///
	/// _timer.Callback += c_Periodic;
	///
	/// 4.   On tidyup, call Stop()
	///
	/// private void DisposeImpl() {
	///   _timer.Stop();
	/// }
	///
	/// </summary>
	public class AsyncTimer : IDisposable {
		private delegate void DebugCall(string msg);

		/// <summary>
		/// Debugging facility.  To enable debugging, on console, enter:
		///
		/// SET DEVICE DEBUG [me] ON
		/// </summary>
		private readonly Debug.Debug DBG;

		/// <summary>
		/// Cutoff, in milliseconds, for separating fast and slow queues
		/// </summary>
		const long FAST_THRESHOLD = 1000;

		/// <summary>
		/// Flag set when Dispose() is called.
		/// </summary>
		private bool _disposed = false;

		/// <summary>
		/// The queue this timer is currently held in, or null if it is not queued.
		/// </summary>
		private TimerQueue _queue;

		/// <summary>
		/// Delay in milliseconds before calling Callback.
		/// </summary>
		public long StartDelay {
			get;
			private set;
		}

		/// <summary>
		/// For repeating timers, the repeat delay in milliseconds.
		/// </summary>
		public long Repeat {
			get;
			private set;
		}

		/// <summary>
		/// The time at which Callback should be called.
		/// </summary>
		internal long Due {
			get;
			set;
		}

		/// <summary>
		/// User function to call when the timer has expired.  This delegate must invoke Stop()
		/// on the AsyncTimer that it is passed if it doesn't want the callback to occur in the
		/// future.
		/// </summary>
		public TimerCallback Callback {
			get;
			set;
		}

		/// <summary>
		/// Symbolic name given to the timer.  Useful during debugging.
		/// </summary>
		public string Name {
			get;
			set;
		}

		/// <summary>
		/// True if the queue is running (i.e. not stopped or disposed)
		/// </summary>
		public bool Running {
			get;
			internal set;
		}

		/// <summary>
		/// Queue by which slow timers (that have hours or seconds as a timeout) are managed.
		/// </summary>
		static TimerQueue g_slowQueue = new TimerQueue("Slow");

		/// <summary>
		/// Queue by which fast timers (that have milliseconds as a timeout) are managed.
		/// </summary>
		static TimerQueue g_fastQueue = new TimerQueue("Fast");

		/// <summary>
		/// The data lock.  Used to ensure synchronous access to all AsyncTimer fields.
		/// </summary>
		private Locker _dataLock = new Locker("Timer");

		public AsyncTimer() : this(null) { }

		public AsyncTimer(string name) {
			DBG = new Debug.Debug(this, true);
			Name = name;
		}

		~AsyncTimer() {
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs from the finalizer too, where Stop touches the lock and a static queue.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				// Stop must run before the lock is disposed, since Stop acquires it.
				Stop();
				if (_dataLock != null) {
					_dataLock.Dispose();
					_dataLock = null;
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// Sets up and runs a one-shot timer that times out after the requested delay.
		/// </summary>
		/// <param name="time"> Delay for timeout</param>
		public void Start(long time) {
			CreateTimer(time);
		}

		/// <summary>
		/// Sets up and runs a repeating timer that times out after the requested delay, and
		/// continues to repeat on the repeat interval.
		/// </summary>
		/// <param name="time">Delay for first timeout</param>
		/// <param name="repeat">Period between repeats</param>
		public void CreateTimerWithRepeat(long time, long repeat) {
			TimerCreation(time, repeat);
		}

		/// <summary>
		/// Sets up and runs a one-shot timer that times out after the requested delay.
		/// </summary>
		/// <param name="time">Delay for timeout</param>
		public void CreateTimer(long time) {
			TimerCreation(time, 0);
		}

		/// <summary>
		/// Stops a running timer and stops a repeating timer from running.
		/// </summary>
		public void Stop() {
			// Records whether the timer was queued, only for the log message.
			bool wasQueued = false;

			using (_dataLock.Acquire()) {
				if (_queue != null) {
					wasQueued = true;
					// RemoveTimer takes the queue lock inside this lock; lock order is always
					// timer then queue.
					_queue.RemoveTimer(this);
					_queue = null;
				}
			}

			_myDebug(DBG.v, Name + ": timer " + (wasQueued ? "stopped" : "already stopped"));
		}

		/// <summary>
		/// Called internally to execute the timer.
		/// </summary>
		internal void TimerCallback() {
			// A fired timer with no callback is removed, so a repeat timer stops too.
			if (Callback != null) {
				_myDebug(DBG.v, Name + ": Calling timer callback ");
				// Exceptions are logged and swallowed so one callback cannot break the queue
				// thread or other timers.
				try {
					Callback(this);
				} catch (Exception e) {
					Janus.Debug.Debug.LogException(e);
					_myDebug(DBG.e, Name + ": Callback threw exception: " + e);
				}
			} else {
				_myDebug(DBG.v, Name + ": null callback - ending timer");
				Stop();
			}
		}

		/// <summary>
		/// Common mechanism shared by Start() and CreateTimer[WithRepeat]
		/// </summary>
		/// <param name="time"></param>
		/// <param name="repeat"></param>
		private void TimerCreation(long time, long repeat) {
			// Without a callback nothing is queued and the call returns silently apart from the
			// log.
			if (Callback == null) {
				_myDebug(DBG.e, Name + ": Callback is null. Can not start a timer with a null value in Callback.");
				return;
			}

			using (_dataLock.Acquire()) {
				// Take any timer out of its current queue, if needed
				if (_queue != null) {
					// Re-creating a queued timer moves it, so it is never held in both queues.
					_queue.RemoveTimer(this);
				}

				StartDelay = time;
				Repeat = repeat;

				// Timers with a short delay or a short repeat go to the fast queue, all others to the slow queue.
				if (StartDelay < FAST_THRESHOLD || (Repeat > 0 && Repeat < FAST_THRESHOLD)) {
					_queue = g_fastQueue;
				} else {
					_queue = g_slowQueue;
				}

				_queue.AddTimer(this);
			}

			// _queue is read outside the lock, so the label may be stale if another thread stops
			// the timer.
			_myDebug(DBG.v, Name + ": Starting with delay " + time + " and repeat " + repeat + " (" + (_queue == g_fastQueue ? "Fast" : "Slow") + ")");
		}

		/// <summary>
		/// Provides a mechanism so that the supplied function is automatically invoked with prefix text.  This is useful
		/// in debugging instrumentation.
		/// </summary>
		/// <param name="debugCall">The function to invoke (with message).</param>
		/// <param name="msg">The debugging message.</param>
		private void _myDebug(DebugCall debugCall, string msg) {
			debugCall.Invoke(msg);
		}
	}


	/// <summary>
	/// A TimerQueue manages an ordered list of active timers and a single timing mechanism that is set up for the shortest
	/// requested timer.  When it is called back it processes all timers at that expiry and then sets up the timer for the
	/// new shortest timing.
	///
	/// This class provides an API that is similar to System timer, wrapping the CreateTimer[WithRepeat] mechanism but
	/// overriding the Callback delegate and Stop operation so that they act on the individual timer rather than across the
	/// whole queue.
	///
	/// A core assumption is that for timers with repeats, the repeat time will always be less than the time of the following timer.
	/// This ensures that the queue timing is only restarted when a completely new timer is in the list at a different time from
	/// the current item or when a timer has repeats.
	/// </summary>


	internal class TimerQueue : IDisposable {
		internal TimerQueue(string name) {
			_name = name;
		}
		public void Dispose() {
			_stopTiming(true);
			if (_timerLock != null) {
				_timerLock.Dispose();
				_timerLock = null;
			}
		}

		internal void AddTimer(AsyncTimer timer) {
			// Record absolute expiry time for this timer and mark it as running
			timer.Due = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + timer.StartDelay;
			timer.Running = true;

			using (_timerLock.Acquire()) {
				// Search _pending for the first index that is due *after* the new timer
				int idx = _pending.FindIndex(t => t.Due > timer.Due);

				// If none found, it is the last-executing timer, otherwise insert it just
				// before the timer it must pre-empt
				if (idx < 0) {
					_pending.Add(timer);
				} else {
					_pending.Insert(idx, timer);
				}

				// When the new timer is the first timer in the list then the underlying
				// system timer must be set up.  If this is the first call we must construct the
				// queue.
				if (_pending.Count == 1) {
					// The system timer is created lazily and left unstarted until _restartTimer
					// sets its delay.
					if (_sysTimer == null) {
						_sysTimer = new System.Threading.Timer(_sysTimerCallback);
					}
					idx = 0;
				}

				// If we've changed the system timer we need to restart it to cause the current
				// delay value to be translated into a call.
				if (idx == 0) {
					// Only a new head changes the next expiry; inserts further back leave the
					// running delay valid.
					_restartTimer();
				}
			}
			_printState("add");
		}

		internal void RemoveTimer(AsyncTimer timer) {
			using (_timerLock.Acquire()) {
				// Search for the timer to be removed.  If present, remove it
				int idx = _pending.IndexOf(timer);
				if (idx >= 0) {
					_pending.RemoveAt(idx);
					// If _pending is now empty then stop the underlying timer
					if (_pending.Count == 0) {
						_stopTiming(false);
					} else {
						// Otherwise if we removed the next timer [since we dont' keep a record
						// of *when* the system timer is going to fire] then we restart it.
						if (idx == 0) {
							_restartTimer();
						}
					}
				}
			}
			// Cleared even when the timer was not found in this queue.
			timer.Running = false;
			_printState("del");
		}

		/// <summary>
		/// Forces the system timer to be stopped and started again, effectively causing it to expire
		/// after the delay until the next expiry.
		/// </summary>
		private void _restartTimer() {
			long delay = _pending[0].Due - (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
			// A past-due head still gets a 1 ms delay so it fires on the timer thread, not inline.
			if (delay <= 0) delay = 1;
			DBG.v(_name + " delaying for " + delay + "ms");
			// An infinite period makes it one-shot; every firing re-arms explicitly.
			_sysTimer.Change(delay, System.Threading.Timeout.Infinite);
		}

		/// <summary>
		/// Called by the system timer.
		/// </summary>
		/// <param name="state">System timer state (ignored)</param>
		private void _sysTimerCallback(object state) {
			List<AsyncTimer> toFire;
			long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

			using (_timerLock.Acquire()) {

				// Find all expired timers and remove them all from the list.
				toFire = _pending.Where(t => t.Due <= now).ToList();
				int fireCount = toFire.Count;

				DBG.v(_name + " _sysTimerCallback, toFire: " + fireCount);

				// If there's at least one timer to fire then remove the expired ones from the front.
				if (fireCount > 0) {
					// Safe only because of that sort order; inserting out of order would remove
					// the wrong timers.
					_pending.RemoveRange(0, fireCount);

					// Sequence through toFire and process all since we're still in lock.
					foreach (AsyncTimer timer in toFire) {
						DBG.v(_name + " _sysTimerCallback, firing: #" + timer.GetHashCode() + " (" + timer.Name + ")");
						if (timer.Repeat <= 0) {
							// This timer is a one-shot - reset its marker.
							timer.Running = false;
						} else {
							// We're inside the lock so no-one else will set Due while we're doing this (not that they
							// should be doing silly things like that anyway).
							timer.Due = now + timer.Repeat;

							// Replace this timer in position by ordering on the new hit-time.
							int idx = _pending.FindIndex(t => t.Due > timer.Due);
							if (idx < 0) {
								_pending.Add(timer);
							} else {
								_pending.Insert(idx, timer);
							}
						}
					}
				}

			}
			_printState("cb1");
			// Now callback with timers - we can't do this inside the lock because one timer might cause
			// another to be started somewhere in this list (meaning we get a deadlock.)
			foreach (AsyncTimer timer in toFire) {
				// A callback that stops or re-creates its own timer changes _pending here, which
				// is why no lock is held.
				_startCallback(timer);
			}

			// reacquire the timer lock so we don't have things messing with this while we're working.
			using (_timerLock.Acquire()) {
				// if there any timers left then restart the system timer for the shortest delay.
				// Otherwise stop the system timer.
				if (_pending.Count > 0) {
					// The pending list may have changed during callbacks, so the delay is
					// recomputed from the current head.
					_restartTimer();
				} else {
					_stopTiming(false);
				}
			}
			_printState("cb2");
		}

		/// <summary>
		/// Releases any running system timer.
		/// </summary>
		/// <param name="discardRemaining">True if the pending queue of timers should also be deleted.</param>
		private void _stopTiming(bool discardRemaining) {
			if (discardRemaining) {
				foreach (AsyncTimer timer in _pending) {
					// Disposing each timer reenters RemoveTimer and changes _pending during this
					// loop.
					timer.Dispose();    // Calls Stop() but it's ok, we won't restart
				}
				_pending.Clear();
				if (_sysTimer != null) {
					DBG.v(_name + " stopping timing");
					_sysTimer.Dispose();
					_sysTimer = null;
				}
			}
		}

		private void _printState(string from) {
			if (DBG.Enabled) {
				AsyncTimer next;
				int count;
				using (_timerLock.Acquire()) {
					next = _pending.FirstOrDefault();
					count = _pending.Count;
				}
				string pending;
				if (count == 0) {
					pending = " no timers pending";
				} else {
					// Due is milliseconds since year 1, so multiplying back gives ticks for a
					// DateTime.
					DateTime dt = new DateTime(next.Due * TimeSpan.TicksPerMillisecond);
					pending = " timers pending: " + count + ", next due: " + dt + "." + (dt.Millisecond.ToString("D3"));
				}
				DBG.v(_name + " " + from + pending);
			}
		}

		/// <summary>
		/// Invokes the callback of an expired timer.
		/// </summary>
		/// <param name="timer">The expired timer.</param>
		private void _startCallback(AsyncTimer timer) {
			timer.TimerCallback();
		}

		/// <summary>
		/// Debugging facility.  To enable debugging, on console, enter:
		///
		/// SET DEVICE DEBUG [me] ON
		/// </summary>
		private static readonly Debug.Debug DBG = new Debug.Debug(typeof(TimerQueue).FullName);

		/// <summary>
		/// The underlying system timer that fires at the next expiry.
		/// </summary>
		private System.Threading.Timer _sysTimer;

		/// <summary>
		/// The name.  Used only for debug purposes.
		/// </summary>
		private string _name;

		/// <summary>
		/// The timer lock.  Locks access to the timers data.
		/// </summary>
		private Locker _timerLock = new Locker("TimerQueue");

		/// <summary>
		/// The ordered queue.
		/// </summary>
		private List<AsyncTimer> _pending = new List<AsyncTimer>();
	}
}
