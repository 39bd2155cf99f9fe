/*
 * Small shared-state helpers for worker threads: volatile shutdown flags, a volatile boolean, and
 * a dictionary guarded by a recursive reader/writer lock. Each dictionary method takes and
 * releases the lock itself. The public Enter/Exit methods let a caller hold the lock across
 * several calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CoreUtil
{
    /// <summary>
    /// Shutdown flags shared between a worker thread and the threads that watch it.
    /// </summary>
    public class ThreadShutdownState
    {
        /// <summary>
        /// Volatile makes a flag set on one thread visible to a thread that polls it without a
        /// lock. Each field is separate, so setting two of them together is not atomic.
        /// </summary>
        public volatile bool ShouldShutdown;
        public volatile bool ShutdownComplete;
        public volatile bool ShouldRestart;
        public volatile bool Error;
        public volatile string LastError;
    }

    public class ThreadSafeBool
    {
        private volatile bool value;

        public bool Get()
        {
            return value;
        }

        public void Set(bool _value)
        {
            value = _value;
        }
    }

    /// <summary>
    /// A dictionary behind a reader/writer lock. The lock allows recursion, so the methods can be
    /// called while the caller holds the lock through Enter/ExitReadLock or Enter/ExitWriteLock.
    /// Enumeration walks a copy taken under the read lock.
    /// </summary>
    public class ThreadSafeDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>
    {
        /// <summary>
        /// Recursion lets the methods below re-enter a lock the caller already holds. A thread
        /// holding only the read lock still cannot take the write lock, so it must not call
        /// AddIfNotExist, RemoveIfExist or Set.
        /// </summary>
        protected ReaderWriterLockSlim rwl = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        protected Dictionary<K, V> internalDictionary = new Dictionary<K, V>();

        public void EnterReadLock() { rwl.EnterReadLock(); }
        public void ExitReadLock() { rwl.ExitReadLock(); }
        public void EnterWriteLock() { rwl.EnterWriteLock(); }
        public void ExitWriteLock() { rwl.ExitWriteLock(); }

        public bool ContainsKey(K _key)
        {
            rwl.EnterReadLock();
            try { return internalDictionary.ContainsKey(_key); }
            finally { rwl.ExitReadLock(); }
        }

        public bool TryGet(K _key, out V _value)
        {
            rwl.EnterReadLock();
            try { return internalDictionary.TryGetValue(_key, out _value); }
            finally { rwl.ExitReadLock(); }
        }

        public bool AddIfNotExist(K _key, V _value)
        {
            rwl.EnterWriteLock();
            // TryAdd returns false and keeps the existing value when the key is already present.
            try { return internalDictionary.TryAdd(_key, _value); }
            finally { rwl.ExitWriteLock(); }
        }

        public bool RemoveIfExist(K _key)
        {
            rwl.EnterWriteLock();
            // Remove returns false when the key is absent.
            try { return internalDictionary.Remove(_key); }
            finally { rwl.ExitWriteLock(); }
        }

        public void Set(K _key, V _value)
        {
            rwl.EnterWriteLock();
            try { internalDictionary[_key] = _value; }
            finally { rwl.ExitWriteLock(); }
        }

        public int Count()
        {
            rwl.EnterReadLock();
            try { return internalDictionary.Count; }
            finally { rwl.ExitReadLock(); }
        }

        public List<KeyValuePair<K, V>> ToList()
        {
            rwl.EnterReadLock();
            try { return internalDictionary.ToList(); }
            finally { rwl.ExitReadLock(); }
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            // Enumeration walks a snapshot without holding the lock, so changes made afterwards
            // are not seen.
            return ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
