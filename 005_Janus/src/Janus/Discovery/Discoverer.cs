using System;

using Janus.Utils;

namespace Janus.Discovery
{
	/// <summary>
	/// All device discoverers will inherit from and implement the methods of this class.
	/// </summary>
	public abstract class Discoverer<T> : IDisposable
	{
		/// <summary>
		/// Each closed generic type gets its own static logger.
		/// </summary>
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<T>).FullName);

		public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);

		/// <summary>
		/// Event fired when a device is discovered
		/// </summary>
		private event DiscoveredEventHandler _DeviceDiscovered;
		/// <summary>
		/// Event fired when a device goes offline
		/// </summary>
		private event DiscoveredEventHandler _DeviceOffline;

		/// <summary>
		/// Serialises subscribe and unsubscribe only. Raising an event reads the delegate without
		/// this lock.
		/// </summary>
		private Janus.Utils.Sync DiscoveredEventHandlerLock = new Janus.Utils.Sync();

		/// <summary>
		/// Constructor
		/// </summary>
		public Discoverer()
		{
		}

		/// <summary>
		/// Start discovery of devices.
		/// </summary>
		public abstract void StartDiscovery();

		/// <summary>
		/// Stop discovery of devices.
		/// </summary>
		public abstract void StopDiscovery();

		/// <summary>
		/// Device Discovered Event. Called when a device is discovered.
		/// </summary>
		public event DiscoveredEventHandler DeviceDiscovered
		{
			add {
				try
				{
					DiscoveredEventHandlerLock.Lock();
					this._DeviceDiscovered += value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove {
				try
				{
					DiscoveredEventHandlerLock.Lock();
					this._DeviceDiscovered -= value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		/// <summary>
		/// Raise _DeviceDiscovered
		/// </summary>
		/// <param name="found">The device discovered</param>
		protected void RaiseDiscovery(T found)
		{
			DBG.d("RaiseDiscovery");
			// The field is read twice. An unsubscribe between the check and the call can leave it
			// null.
			if (_DeviceDiscovered != null) 
			{
				DBG.v("RaiseDiscovery1");
				_DeviceDiscovered(this, found);
			}
		}

		/// <summary>
		/// Device Offline Event. Called when a previously-discovered device has gone offline.
		/// </summary>
		public event DiscoveredEventHandler DeviceOffline
		{
			add {
				try
				{
					DiscoveredEventHandlerLock.Lock();
					this._DeviceOffline += value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove {
				try
				{
					DiscoveredEventHandlerLock.Lock();
					this._DeviceOffline -= value;
				}
				finally
				{
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		public void Dispose() {
			this.Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Overrides must call the base method to release the lock. A second call is harmless
		/// because the reference is nulled.
		/// </summary>
		public virtual void Dispose(bool disposing) {
			if (DiscoveredEventHandlerLock != null) {
				DiscoveredEventHandlerLock.Dispose ();
				DiscoveredEventHandlerLock = null;
			}
		}

		/// <summary>
		/// Raise _DeviceOffline
		/// </summary>
		/// <param name="offline">The device that went offline</param>
		protected void RaiseOffline(T offline)
		{
			DBG.d("RaiseOffline");
			if (_DeviceOffline != null) 
			{
				DBG.v("RaiseOffline1");
				_DeviceOffline(this, offline);
			}
		}
	}
}
