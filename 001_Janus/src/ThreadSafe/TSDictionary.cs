/*
 * Wraps Dictionary so each member it hides runs under a per-instance lock taken through
 * Locker.Acquire, with Label passed to every acquire. The key view, the value view and the
 * enumerators share that same lock: Count, CopyTo and Contains take it for one call, while every
 * enumerator takes it in its constructor and keeps it until disposed, so a foreach over the
 * dictionary, its keys or its values holds the lock for the whole loop. Members are hidden with
 * new, not overridden, so the locking applies only when calls go through a TSDictionary-typed
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Janus.Utils;

namespace Janus.ThreadSafe
{
    using Boolean = System.Boolean;
    // TSDictionary is a kind of threadsafe wrapper on Dictionary
    // http://msdn.microsoft.com/en-us/library/ms379564%28v=vs.80%29.aspx
    // http://stackoverflow.com/questions/1058420/threadsafe-idisposable-c-sharp
    public class TSDictionary<K,V> : Dictionary<K,V>
    {
		/// <summary>
		/// The single lock for this instance; every wrapped member, both views and all enumerators
		/// acquire it.
		/// </summary>
		Locker _locker = new Locker ();
		/// <summary>
		/// Passed to every Acquire call on this dictionary's lock.
		/// </summary>
		public String Label { get; set; }

        public TSDictionary() : base() { }
        public TSDictionary(IDictionary<K,V> dictionary) : base(dictionary) { }
        public TSDictionary(IEqualityComparer<K> comparer) : base(comparer) { }
        public TSDictionary(Int32 capacity) : base(capacity) { }
        public TSDictionary(IDictionary<K,V> dictionary, IEqualityComparer<K> comparer) : base(dictionary, comparer) { }
        public TSDictionary(Int32 capacity, IEqualityComparer<K> comparer) : base(capacity, comparer) { }

        /// <summary>
        /// Reads the base count under the lock.
        /// </summary>
        public new Int32 Count { get { using (_locker.Acquire(Label)) { return base.Count; } } }

        /// <summary>
        /// The returned collection takes the lock for each read and each enumeration, so it need
        /// not be disposed.
        /// </summary>
        public new TSKeyCollection Keys { get { return new TSKeyCollection(this); } }
        /// <summary>
        /// Like Keys, each read returns a fresh view over the base values.
        /// </summary>
        public new TSValueCollection Values { get { return new TSValueCollection(this); } }

        /// <summary>
        /// The getter throws KeyNotFoundException for an absent key, as Dictionary does; the setter
        /// adds or replaces.
        /// </summary>
        public new V this[K key] {
            get { using (_locker.Acquire(Label)) { return base[key]; } }
            set { using (_locker.Acquire(Label)) { base[key] = value; } }
        }

        /// <summary>
        /// A duplicate key makes the base Add throw ArgumentException; the using block still
        /// releases the lock.
        /// </summary>
        public new void Add(K key, V value) { using (_locker.Acquire(Label)) { base.Add(key, value); } }
        public new void Clear() { using (_locker.Acquire(Label)) { base.Clear(); } }
        public new Boolean ContainsKey(K key) { using (_locker.Acquire(Label)) { return base.ContainsKey(key); } }
        public new Boolean ContainsValue(V value) { using (_locker.Acquire(Label)) { return base.ContainsValue(value); } }

        /// <summary>
        /// The enumerator holds the lock from creation until Dispose; foreach disposes it, but a
        /// caller driving it by hand must call Dispose or the lock stays taken.
        /// </summary>
        public new TSEnumerator GetEnumerator() { return new TSEnumerator(this); }
        public new Boolean Remove(K key) { using (_locker.Acquire(Label)) { return base.Remove(key); } }
        public new Boolean TryGetValue(K key, out V value) { using (_locker.Acquire(Label)) { return base.TryGetValue(key, out value); } }
        /// <summary>
        /// Exposes the instance lock so the views and enumerators share it; disposing the returned
        /// token releases it.
        /// </summary>
        public IDisposable Acquire() {
            return _locker.Acquire(Label);
        }

        /// <summary>
        /// Disposes only the lock; the stored entries are left as they are.
        /// </summary>
        public void Dispose() { _locker.Dispose(); }

        /// <summary>
        /// Struct enumerator that acquires the lock in its constructor and releases it only in
        /// Dispose.
        /// </summary>
        public struct TSEnumerator : IEnumerator<KeyValuePair<K, V>>
        {
            Dictionary<K, V>.Enumerator _enumerator;
            IDisposable _locker;

            public TSEnumerator(TSDictionary<K, V> dictionary) {
                _locker = dictionary.Acquire();
                // The cast reaches the base GetEnumerator; the hidden one would build another
                // TSEnumerator and acquire the lock a second time.
                _enumerator = ((Dictionary<K, V>)dictionary).GetEnumerator();
            }

            public KeyValuePair<K, V> Current { get { return this._enumerator.Current; } }
            Object IEnumerator.Current { get { return this._enumerator.Current; } }

            public void Dispose() {
                _locker.Dispose();
            }
            public Boolean MoveNext() {
                return _enumerator.MoveNext();
            }
            /// <summary>
            /// Reset always throws, so a restart needs a new enumerator.
            /// </summary>
            public void Reset() { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Read-only live view of the keys; writes go through the dictionary itself.
        /// </summary>
        public class TSKeyCollection : ICollection<K>, IEnumerable<K>, IDisposable, ICollection
        {
            TSDictionary<K,V> _dict;
            Dictionary<K, V>.KeyCollection _wrapped;

            public TSKeyCollection(TSDictionary<K,V> dictionary) {
                _dict = dictionary;
                // No lock is held for this collection's life: Count, CopyTo and each enumerator
                // take it for their own call.
                _wrapped = ((Dictionary<K, V>)dictionary).Keys;
            }

            public void Dispose() {
            }

            public Object SyncRoot { get { return _dict; } }
            public Boolean IsSynchronized { get { return true; } } // true because we will lock it so it is locked
            public Boolean IsReadOnly { get { return true; } } // only so that we are safe, won't be strictly true
            public Int32 Count { get { using (_dict.Acquire()) { return _wrapped.Count; } } }

            /// <summary>
            /// The cast throws InvalidCastException when the array is not a K[]; the using block
            /// releases the lock either way.
            /// </summary>
            public void CopyTo(Array array, Int32 index) { using (_dict.Acquire()) { _wrapped.CopyTo((K[])array, index); } }
            public void CopyTo(K[] array, Int32 index) { using (_dict.Acquire()) { _wrapped.CopyTo(array, index); } }

            /// <summary>
            /// Each mutating member throws NotSupportedException, matching IsReadOnly.
            /// </summary>
            public void Add(K item) { throw new NotSupportedException(); }
            public Boolean Remove(K item) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            /// <summary>
            /// Delegates to the dictionary's ContainsKey, which takes the lock for this call.
            /// </summary>
            public Boolean Contains(K item) { return _dict.ContainsKey(item); }

            /// <summary>
            /// Both the generic and non-generic paths build an enumerator that takes the lock.
            /// </summary>
            public IEnumerator<K> GetEnumerator() { return new TSEnumerator(_wrapped, _dict); }
            IEnumerator IEnumerable.GetEnumerator() { return new TSEnumerator(_wrapped, _dict); }

            public struct TSEnumerator : IEnumerator<K>
            {
                IDisposable _locker;
                Dictionary<K, V>.KeyCollection.Enumerator _enumerator;
                internal TSEnumerator(Dictionary<K, V>.KeyCollection collection, TSDictionary<K, V> dictionary) {
                    // Each key enumerator takes its own lock token and holds it until disposed.
                    _locker = dictionary.Acquire();
                    _enumerator = collection.GetEnumerator();
                }
                public K Current { get { return this._enumerator.Current; } }
                Object IEnumerator.Current { get { return this._enumerator.Current; } }
                public void Dispose() {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }
                public Boolean MoveNext() { return _enumerator.MoveNext(); }
                public void Reset() { throw new NotImplementedException(); }
            }
        }

        /// <summary>
        /// Read-only live view of the values, built the same way as the key view.
        /// </summary>
        public class TSValueCollection : ICollection<V>, IEnumerable<V>, IDisposable, ICollection
        {
            TSDictionary<K, V> _dict;
            Dictionary<K, V>.ValueCollection _wrapped;

            public TSValueCollection(TSDictionary<K, V> dictionary) {
                _dict = dictionary;
                // Same as the key collection: the lock is taken per call, not for this collection's life.
                _wrapped = ((Dictionary<K, V>)dictionary).Values;
            }

            public void Dispose() {
            }

            public Object SyncRoot { get { return _dict; } }
            public Boolean IsSynchronized { get { return true; } } // true because we will lock it so it is locked
            public Boolean IsReadOnly { get { return true; } } // only so that we are safe, won't be strictly true
            public Int32 Count { get { using (_dict.Acquire()) { return _wrapped.Count; } } }

            public void CopyTo(Array array, Int32 index) { using (_dict.Acquire()) { _wrapped.CopyTo((V[])array, index); } }
            public void CopyTo(V[] array, Int32 index) { using (_dict.Acquire()) { _wrapped.CopyTo(array, index); } }

            public void Add(V item) { throw new NotSupportedException(); }
            public Boolean Remove(V item) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            /// <summary>
            /// Delegates to ContainsValue, a linear scan over all values done under the lock.
            /// </summary>
            public Boolean Contains(V item) { return _dict.ContainsValue(item); }

            public IEnumerator<V> GetEnumerator() { return new Enumerator(_wrapped, _dict); }
            IEnumerator IEnumerable.GetEnumerator() { return new Enumerator(_wrapped, _dict); }

            public struct Enumerator : IEnumerator<V>
            {
                IDisposable _locker;
                Dictionary<K, V>.ValueCollection.Enumerator _enumerator;
                /// <summary>
                /// Takes the lock before the inner enumerator is created and holds it until
                /// Dispose.
                /// </summary>
                internal Enumerator(Dictionary<K, V>.ValueCollection collection, TSDictionary<K, V> dictionary) {
                    _locker = dictionary.Acquire();
                    _enumerator = collection.GetEnumerator();
                }
                public V Current { get { return this._enumerator.Current; } }
                Object IEnumerator.Current { get { return this._enumerator.Current; } }
                public void Dispose() {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }
                public Boolean MoveNext() { return _enumerator.MoveNext(); }
                public void Reset() { throw new NotImplementedException(); }
            }
        }
    }
}
