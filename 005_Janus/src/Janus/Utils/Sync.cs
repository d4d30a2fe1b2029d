using System;
using System.Threading;

namespace Janus.Utils {
	/// <summary>
	/// A synchronisation object that can be passed around or declared.  Code that wants to lock a lock
	/// context should declare a Sync and invoke Lock() and Unlock().  Other Sync objects can be created
	/// to lock separate lock contexts.
	/// </summary>
	public class Sync : IDisposable {

		// All work is executed whilst this mutex is held.
		private Mutex _mutex = new Mutex();

		/// <summary>
		/// Acquire the mutex associated with this object.  Any following work in this thread is protected
		/// from other threads using the same mutex.
		/// </summary>
		/// <returns>True if the mutex was acquired.</returns>
		public bool Lock() {
			// The mutex is owned by a thread and is re-entrant; Unlock must run on the acquiring
			// thread.
			try {
				_mutex.WaitOne();
			} catch (AbandonedMutexException e) {
				// An abandoned mutex is still acquired, so this returns true as normal.
				Console.WriteLine("Warning! Abandoned Mutex! " + e);
			}

			// Always true: WaitOne has no timeout and blocks until acquired.
			return true;
		}

		/// <summary>
		/// Release the mutex associated with this object.  Any following work outside this function
		/// will not be protected from other threads using the same mutex.
		/// </summary>
		public void Unlock() {
			_mutex.ReleaseMutex();
		}

		/// <summary>
		/// The mutex is disposed and set to null, so Lock or Unlock afterwards throws.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (_mutex != null) {
				_mutex.Dispose();
				_mutex = null;
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Provides locking similar to the C# lock keyword.
	/// Usage:
	/// using (locker.Acquire())
	/// {
	///   protected code here
	/// }
	/// Locking will be held by the thread until the using statement exits, at which time
	/// any other thread that has attempted to acquire a lock (and is therefore blocked)
	/// will run.
	/// </summary>
	public class Locker : IDisposable {
		// The currently acquired Locker or null if the lock isn't held.
		private Acquired _acquired;

		/// <summary>
		/// Initializes a new lock.
		/// </summary>
		public Locker() : this("Locker") { }

		private Sync _sync = new Sync();

		/// <summary>
		/// Initializes a new lock with a specific label to be used in diagnostics.
		/// </summary>
		/// <param name="label">The label to use for debugging purposes.</param>
		public Locker(string label) {
			Label = label;
			// One shared Acquired is handed out by every Acquire call; disposing it releases one
			// lock level.
			_acquired = new Acquired(this);
		}

		/// <summary>
		/// diagnostic label
		/// </summary>
		string _label;

		/// <summary>
		/// Gets or sets the label.
		/// </summary>
		/// <value>The label.</value>
		public string Label {
			get {
				return _label;
			}
			set {
				// The hash suffix tells labels apart, e.g. "Timer#0012AB34".
				_label = value + "#" + GetHashCode().ToString("X8");
			}
		}

		/// <summary>
		/// Releases the resources held by the Locker.
		/// </summary>
		public void Dispose() {
			if (_acquired != null) {
				// This doesn't actually need to be done at this stage since _acquired only has
				// a private destructor and is non-locking.  Just removes the annoying compiler warning
				// when it is de-referenced for other reasons.
				GC.SuppressFinalize(_acquired);
				_acquired = null;
			}
			if (_sync != null) {
				_sync.Dispose();
				_sync = null;
			}
		}

		/// <summary>
		/// Locking object (the lockee) for inclusion in a using() statement.
		/// </summary>
		/// <returns>A disposable context.</returns>
		public IDisposable Acquire() {
			// Blocks until the lock is owned; the returned object must be disposed on the same
			// thread.
			_sync.Lock();
			return _acquired;
		}

		/// <summary>
		/// As Acquire(); the label is accepted for the callers that pass one, and not used.
		/// </summary>
		public IDisposable Acquire(string label) {
			return Acquire();
		}

		/// <summary>
		/// Each Acquire must be paired with exactly one release, or other threads stay blocked.
		/// </summary>
		public void ReleaseLock() {
			_sync.Unlock();
		}

		/// <summary>
		/// Provides disposable context so that 
		/// using (obj.Acquire()) { stuff } releases the lock on dispose.
		/// </summary>
		private class Acquired : IDisposable {
			/// <summary>
			/// The owner.
			/// </summary>
			private Locker _owner;

			/// <summary>
			/// Initializes a new instance of the Acquired class.
			/// </summary>
			/// <param name="owner">Owner.</param>
			internal Acquired(Locker owner) {
				_owner = owner;
			}

			/// <summary>
			/// Releases the Locker instance that is locking a Thread.
			/// </summary>
			public void Dispose() {
				_owner.ReleaseLock();
			}
		}
	}
	/// <summary>
	/// Wraps a System.Threading.Thread that runs the given action.
	/// </summary>
	public class Thread
	{
		/// <summary>
        /// Internal member storing the wrapped thread.
        /// </summary>
        private System.Threading.Thread _thread;
		
		/// <summary>
		/// Must be set before Start to affect whether the thread keeps the process alive.
		/// </summary>
		public bool IsBackground
		{
			get
			{
				
			return _thread.IsBackground;

			}
			set
			{
				
			_thread.IsBackground=value; 
			}
		}
		
		 /// <summary>
        /// Initializes the thread to run the given procedure.
        /// </summary>

		public Thread(Action threadProc) 
		{

			 // Exceptions thrown by threadProc are not caught and end the process as unhandled
			 // thread exceptions.
			 _thread = new System.Threading.Thread(()=>
             {
             				threadProc();
             				
                                    
             });	
			
		}
		
		
		 public void Start()
	    {
			_thread.Start();

	    }
	    
	    
	    public void Join()
	    {
			_thread.Join();
	    }
			
	}
	
	public class AutoResetEvent: IDisposable
	{

		 /// <summary>
        /// Internal member storing the wrapped event.
        /// </summary>
        private System.Threading.AutoResetEvent _event;



		 /// <summary>
        /// Initializes the event with the given signalled state.
        /// </summary>
		public AutoResetEvent(bool signalled) 
		{

			 _event= new System.Threading.AutoResetEvent(signalled);
			
		}


		
		public  bool Set()
		{
			return _event.Set();
		}
		
		public  bool Reset()
		{
			return _event.Reset();
		}
		
		public virtual bool WaitOne()
		{
			return _event.WaitOne();
		}
		
		public virtual bool WaitOne(int timeout)
		{
			return _event.WaitOne(timeout);
		}
		
		 public void Dispose()
        {
                _event.Dispose();
        }
	
	}
}
