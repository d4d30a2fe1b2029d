/*
 * Wraps List<T> so that each member it re-declares with new runs inside a lock scope taken from
 * the list's single Locker, with Label passed along on every acquisition. Each wrapper opens the
 * scope with using, forwards to the matching List<T> member, and leaves the scope when the block
 * ends, even if the base call throws. Enumeration goes through TSEnumerator, which holds the scope
 * for the whole iteration. Acquire exposes the same scope to callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Janus.Utils;

namespace Janus.ThreadSafe
{
	public class TSList<T> : List<T>
	{
		/// <summary>
		/// Passed unchanged to every Acquire call on the Locker; nothing else in the list reads it.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// One Locker per list instance, shared by every wrapper, by Acquire and by every
		/// TSEnumerator of this list.
		/// </summary>
		private Locker _locker = new Locker ();

		public TSList()
		{
		}

		public TSList (IEnumerable<T> collection)
			: base (collection)
		{
		}

		public TSList (int capacity)
			: base (capacity)
		{
		}

		new public int Capacity
		{
			get
			{
				using (_locker.Acquire(Label))
				{
					return base.Capacity;
				}
			}
			set
			{
				using (_locker.Acquire (Label))
				{
					base.Capacity = value;
				}
			}
		}

		new public int Count
		{
			get
			{
				using (_locker.Acquire(Label))
				{
					return base.Count;
				}
			}
		}

		/// <summary>
		/// Bounds are checked by List&lt;T&gt; inside the lock. An index computed from an earlier
		/// Count call may be out of range by the time this runs, because the lock is released
		/// between the two calls.
		/// </summary>
		new public T this[int index]
		{
			get
			{
				using (_locker.Acquire(Label))
				{
					return base[index];
				}
			}
			set
			{
				using (_locker.Acquire(Label))
				{
					base[index] = value;
				}
			}
		}

		new public void Add (T item)
		{
			using (_locker.Acquire (Label))
			{
				base.Add (item);
			}
		}

		new public void AddRange (IEnumerable<T> collection)
		{
			using (_locker.Acquire (Label))
			{
				base.AddRange (collection);
			}
		}

		new public ReadOnlyCollection<T> AsReadOnly ()
		{
			using (_locker.Acquire (Label))
			{
				return base.AsReadOnly ();
			}
		}

		/// <summary>
		/// The list must already be sorted by the same comparer. The lock only stops other wrapper
		/// calls from changing the list during the search; it does not keep the list sorted.
		/// </summary>
		new public int BinarySearch (T item)
		{
			using (_locker.Acquire (Label))
			{
				return base.BinarySearch (item);
			}
		}

		new public int BinarySearch (T item, IComparer<T> comparer)
		{
			using (_locker.Acquire (Label))
			{
				return base.BinarySearch (item, comparer);
			}
		}

		new public int BinarySearch (int index, int count, T item, IComparer<T> comparer)
		{
			using (_locker.Acquire (Label))
			{
				return base.BinarySearch (index, count, item, comparer);
			}
		}

		new public void Clear ()
		{
			using (_locker.Acquire (Label))
			{
				base.Clear ();
			}
		}

		new public bool Contains (T item)
		{
			using (_locker.Acquire (Label))
			{
				return base.Contains (item);
			}
		}

		/// <summary>
		/// The converter runs once per element while the lock is held. The result is a new List
		/// built under the lock, so later changes to this list do not affect it.
		/// </summary>
		new public List<TOutput> ConvertAll<TOutput> (Converter<T, TOutput> converter)
		{
			using (_locker.Acquire (Label))
			{
				return base.ConvertAll<TOutput> (converter);
			}
		}

		new public void CopyTo (T[] array)
		{
			using (_locker.Acquire (Label))
			{
				base.CopyTo (array);
			}
		}

		new public void CopyTo (T[] array, int arrayIndex)
		{
			using (_locker.Acquire (Label))
			{
				base.CopyTo (array, arrayIndex);
			}
		}

		new public void CopyTo (int index, T[] array, int arrayIndex, int count)
		{
			using (_locker.Acquire (Label))
			{
				base.CopyTo (index, array, arrayIndex, count);
			}
		}

		new public bool Exists (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.Exists (match);
			}
		}

		new public T Find (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.Find (match);
			}
		}

		/// <summary>
		/// The predicate runs under the lock for each element. The returned list is a new list
		/// holding the matches found at that moment.
		/// </summary>
		new public List<T> FindAll (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindAll (match);
			}
		}

		new public int FindIndex (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindIndex (match);
			}
		}

		new public int FindIndex (int startIndex, Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindIndex (startIndex, match);
			}
		}

		new public int FindIndex (int startIndex, int count, Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindIndex (startIndex, count, match);
			}
		}

		new public T FindLast (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindLast (match);
			}
		}

		new public int FindLastIndex (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindLastIndex (match);
			}
		}

		new public int FindLastIndex (int startIndex, Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindLastIndex (startIndex, match);
			}
		}

		new public int FindLastIndex (int startIndex, int count, Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.FindLastIndex (startIndex, count, match);
			}
		}

		/// <summary>
		/// The action runs for every element while the lock is held. List&lt;T&gt; throws if the
		/// action changes the list during the loop.
		/// </summary>
		new public void ForEach (Action<T> action)
		{
			using (_locker.Acquire (Label))
			{
				base.ForEach (action);
			}
		}

		/// <summary>
		/// No lock is taken here. The TSEnumerator constructor takes it and keeps it until Dispose,
		/// so a foreach holds the lock for the whole loop, including its body.
		/// </summary>
		new public TSEnumerator GetEnumerator ()
		{
			return new TSEnumerator (this);
		}

		/// <summary>
		/// Returns a new list with a shallow copy of the range, taken under the lock, for example
		/// index 2 and count 3 copies elements 2, 3 and 4.
		/// </summary>
		new public List<T> GetRange (int index, int count)
		{
			using (_locker.Acquire (Label))
			{
				return base.GetRange (index, count);
			}
		}

		new public int IndexOf (T item)
		{
			using (_locker.Acquire (Label))
			{
				return base.IndexOf (item);
			}
		}

		new public int IndexOf (T item, int index)
		{
			using (_locker.Acquire (Label))
			{
				return base.IndexOf (item, index);
			}
		}

		new public int IndexOf (T item, int index, int count)
		{
			using (_locker.Acquire (Label))
			{
				return base.IndexOf (item, index, count);
			}
		}

		new public void Insert (int index, T item)
		{
			using (_locker.Acquire (Label))
			{
				base.Insert (index, item);
			}
		}

		new public void InsertRange (int index, IEnumerable<T> collection)
		{
			using (_locker.Acquire (Label))
			{
				base.InsertRange (index, collection);
			}
		}

		new public int LastIndexOf (T item)
		{
			using (_locker.Acquire (Label))
			{
				return base.LastIndexOf (item);
			}
		}

		new public int LastIndexOf (T item, int index)
		{
			using (_locker.Acquire (Label))
			{
				return base.LastIndexOf (item, index);
			}
		}

		new public int LastIndexOf (T item, int index, int count)
		{
			using (_locker.Acquire (Label))
			{
				return base.LastIndexOf (item, index, count);
			}
		}

		new public bool Remove (T item)
		{
			using (_locker.Acquire (Label))
			{
				return base.Remove (item);
			}
		}

		new public int RemoveAll (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.RemoveAll (match);
			}
		}

		new public void RemoveAt (int index)
		{
			using (_locker.Acquire (Label))
			{
				base.RemoveAt (index);
			}
		}

		new public void RemoveRange (int index, int count)
		{
			using (_locker.Acquire (Label))
			{
				base.RemoveRange (index, count);
			}
		}

		new public void Reverse ()
		{
			using (_locker.Acquire (Label))
			{
				base.Reverse ();
			}
		}

		new public void Reverse (int index, int count)
		{
			using (_locker.Acquire (Label))
			{
				base.Reverse (index, count);
			}
		}

		new public void Sort ()
		{
			using (_locker.Acquire (Label))
			{
				base.Sort ();
			}
		}

		new public void Sort (Comparison<T> comparison)
		{
			using (_locker.Acquire (Label))
			{
				base.Sort (comparison);
			}
		}

		new public void Sort (IComparer<T> comparer)
		{
			using (_locker.Acquire (Label))
			{
				base.Sort (comparer);
			}
		}

		new public void Sort (int index, int count, IComparer<T> comparer)
		{
			using (_locker.Acquire (Label))
			{
				base.Sort (index, count, comparer);
			}
		}

		/// <summary>
		/// The array is a snapshot taken under the lock and is independent of the list afterward.
		/// </summary>
		new public T[] ToArray ()
		{
			using (_locker.Acquire (Label))
			{
				return base.ToArray ();
			}
		}

		new public void TrimExcess ()
		{
			using (_locker.Acquire (Label))
			{
				base.TrimExcess ();
			}
		}

		new public bool TrueForAll (Predicate<T> match)
		{
			using (_locker.Acquire (Label))
			{
				return base.TrueForAll (match);
			}
		}

		/// <summary>
		/// Returns the scope that the wrappers and TSEnumerator use, built from this list's Locker
		/// and Label. The scope lasts until the returned object is disposed.
		/// </summary>
		public IDisposable Acquire ()
		{
			return _locker.Acquire (Label);
		}

		/// <summary>
		/// Struct enumerator that owns a lock scope from construction until Dispose. Current and
		/// MoveNext forward to a List&lt;T&gt; enumerator created while that scope is held.
		/// </summary>
		public struct TSEnumerator : IEnumerator<T>
		{
			private List<T>.Enumerator _enumerator;

			private IDisposable _locker;

			public TSEnumerator (TSList<T> list)
			{
				// The scope is taken before the List<T> enumerator is created, so no wrapper call
				// can change the list between creation and the first MoveNext.
				_locker = list.Acquire ();
				// The cast binds the call to List<T>.GetEnumerator. Without it, the hiding
				// GetEnumerator above would be chosen and would build another TSEnumerator.
				_enumerator = ((List<T>)list).GetEnumerator ();
			}

			public T Current
			{
				get
				{
					return _enumerator.Current;
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return _enumerator.Current;
				}
			}

			/// <summary>
			/// Ends the scope taken in the constructor. Until this runs the lock stays held, so an
			/// enumerator used outside foreach or using must be disposed by hand.
			/// </summary>
			public void Dispose ()
			{
				_locker.Dispose ();
			}

			public bool MoveNext ()
			{
				return _enumerator.MoveNext ();
			}

			/// <summary>
			/// Restarting is not supported; to enumerate again, get a new enumerator.
			/// </summary>
			public void Reset ()
			{
				throw new NotSupportedException ();
			}
		}
	}
}
