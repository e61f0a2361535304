/*
 * Stores string-keyed values behind a ReaderWriterLock and raises Changed, with the old and new
 * value, after each set, removal or clear. Every mutation increments _version under the writer
 * lock. Enumerators and the Keys and Values collections remember the version at creation and throw
 * InvalidOperationException once it moves. GetEnumerator iterates a copy made under the reader
 * lock, while Keys and Values wrap the live collections and take the lock again for Count, CopyTo
 * and GetEnumerator. The IDictionary members accept only non-null string keys and route to
 * GetProperty, SetProperty and RemoveProperty.
 */
namespace PrinterHost
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Implementation of IPropertyBagEx
    /// </summary>
    public sealed class PropertyDictionary : IDictionary, IDisposable
    {
        #region Private Members
        /// <summary>
        /// Shared with the nested enumerator and collection classes, which read it directly under
        /// _lock.
        /// </summary>
        internal Dictionary<string, object> _dictionary = new Dictionary<string, object>();
        /// <summary>
        /// Guards _dictionary and _version; events are never raised while it is held.
        /// </summary>
        internal ReaderWriterLock _lock = new ReaderWriterLock();
        /// <summary>
        /// Bumped by every mutation, including storing the same value again or removing a missing
        /// key, so any such call invalidates outstanding enumerators and collections.
        /// </summary>
        internal ulong _version = 0;
        private EventHandler<PropertyValueChangedEventArgs> _changedList;
        /// <summary>
        /// Kept apart from _lock so that subscribing and raising events never contends with data
        /// access.
        /// </summary>
        private object _eventLock = new object();

        /// <summary>
        /// public storage
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>object</returns>
        public object GetProperty(string name, object defaultValue)
        {
            // Internal Notes: Calls to this method can not result in the PropertyChanged event
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                object value;

                // A stored null and a missing key look the same to a caller passing null as the
                // default.
                if (false == _dictionary.TryGetValue(name, out value))
                {
                    return defaultValue;
                }
                else
                {
                    return value;
                }
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// public storage
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="value">object</param>
        /// <remarks>If called on the UI thread, the changed event will fire synchronously</remarks>
        public void SetProperty(string name, object value)
        {
            // The event is raised synchronously on the calling thread after the lock is released,
            // so concurrent writers may deliver their events in a different order than their
            // writes were applied.
            object oldValue = null;

            _lock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Leaves oldValue null when the key is new, so the event cannot tell a new key
                // from one that held null.
                _dictionary.TryGetValue(name, out oldValue);

                _version++;

                _dictionary[name] = value;
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }

            // Internal Notes: Pull the event outside the lock.  That way any callbacks into the h/w layer
            // don't cause a dead lock.
            OnChanged(new PropertyValueChangedEventArgs(name, ChangeType.AddedOrModified, oldValue, value));
        }

        /// <summary>
        /// remove 
        /// </summary>
        /// <param name="name">key</param>
        /// <remarks>If called on the UI thread, the changed event will fire synchronously</remarks>
        public void RemoveProperty(string name)
        {
            // A Deleted event with a null old value is raised even when the key was absent, and
            // the version still moves.
            object oldValue = null;

            _lock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                _dictionary.TryGetValue(name, out oldValue);

                _version++;

                _dictionary.Remove(name);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }

            // Internal Notes: Pull the event outside the lock.  That way any callbacks into the h/w layer
            // don't cause a dead lock.
            OnChanged(new PropertyValueChangedEventArgs(name, ChangeType.Deleted, oldValue, null));
        }



        /// <summary>
        /// Does this config contain a specific key
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="val">value</param>
        /// <returns>bool</returns>
        public bool TryGetValue(string name, out object val)
        {
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return _dictionary.TryGetValue(name, out val);
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Does this config contain a specific key
        /// </summary>
        /// <param name="keyName">key</param>
        /// <returns>bool</returns>
        public bool Contains(string keyName)
        {
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return _dictionary.ContainsKey(keyName);
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Remove all properties from the config.
        /// </summary>
        public void Clear()
        {
            // Entries are copied before clearing so that one Deleted event per former entry,
            // carrying its old value, can be raised after the lock is released. An empty
            // dictionary raises no events but still bumps the version.
            Dictionary<string, object> cloned;

            _lock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                cloned = new Dictionary<string, object>(_dictionary);

                // erase it before we fire the event.
                _version++;
                _dictionary.Clear();
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }

            // Might want to copy first before invoking .... to avoid possible shared resources issues.
            // But if we copy then we invoke on a stale copy.
            // But we would only copy the ptr.
            foreach (KeyValuePair<string, object> kv in cloned)
            {
                OnChanged(new PropertyValueChangedEventArgs(kv.Key, ChangeType.Deleted, kv.Value, null));
            }
        }



        /// <summary>
        /// Clone this property bag.
        /// </summary>
        /// <returns></returns>
        public IDictionary CloneDictionary()
        {
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Shallow copy into a Hashtable sized to the current count; the values are the
                // same objects, so changing a mutable value shows in both.
                Hashtable newbag = new Hashtable(_dictionary.Count);

                foreach (KeyValuePair<string, object> entry in _dictionary)
                {
                    newbag.Add(entry.Key, entry.Value);
                }

                return newbag;
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only drops the subscribers; the stored values stay readable and writable, and later
        /// changes raise no events.
        /// </summary>
        public void Dispose()
        {
            //in the dispose we clear out all references to subscribers.
            lock (_eventLock)
            {
                _changedList = null;
            }
           
        }

        #endregion
        #region IPropertyBagEx Members

        /// <summary>
        /// Events that fires when the value of the property changes.
        /// </summary>
        public event EventHandler<PropertyValueChangedEventArgs> Changed
        {
            add
            {
                // Combining delegates is a read-modify-write, so add and remove serialize on
                // _eventLock.
                lock (_eventLock)
                    _changedList += value;
            }
            remove
            {
                lock (_eventLock)
                    _changedList -= value;
            }
        }

        /// <summary>
        /// Set a bunch of values in the config.
        /// </summary>
        /// <param name="dict"></param>
        public void SetProperties(IDictionary dict)
        {
            // Entries with non-string keys are skipped without error. Each remaining entry is a
            // separate SetProperty with its own event and version bump, so other threads can see
            // the batch half applied.
            foreach (DictionaryEntry entry in dict)
            {
                string key = (entry.Key as string);
                if (null != key)
                    this[key] = entry.Value;
            }
        }
        #endregion

        #region Fire Events
        private void OnChanged(PropertyValueChangedEventArgs e)
        {
            EventHandler<PropertyValueChangedEventArgs> evList;
            // The delegate is copied under the lock and invoked outside it, so a handler added or
            // removed during delivery does not affect this event, and handlers can call back into
            // the dictionary.
            lock (_eventLock)
                evList = _changedList;
            if (evList != null)
                evList(this, e);
        }
        #endregion

        #region IDictionary Members

        /// <summary>
        /// IDictionary.Add
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public void Add(object key, object value)
        {
            // Unlike a standard dictionary Add, an existing key is overwritten instead of
            // rejected, and an event is raised.
            if (key == null)
                throw new ArgumentNullException("key");

            System.String stringKey = key as System.String;

            if (stringKey == null)
                throw new ArgumentException("key must be a string", "key");

            SetProperty(stringKey, value);
        }


        /// <summary>
        /// IDictionary.Contains
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>bool</returns>
        bool IDictionary.Contains(object key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            System.String stringKey = key as System.String;

            if (stringKey == null)
                throw new ArgumentException("key must be a string", "key");

            return (Contains(stringKey));
        }

        /// <summary>
        /// GetEnumerator
        /// </summary>
        /// <returns>IDictionaryEnumerator</returns>
        public IDictionaryEnumerator GetEnumerator()
        {
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Iteration runs over a copy, so the reader lock is released before the caller
                // starts enumerating. The enumerator still throws once any mutation bumps the
                // version; for example, a SetProperty inside a foreach fails on the next MoveNext.
                return new DictionaryEnumerator(this, new Dictionary<string, object>(_dictionary).GetEnumerator());
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// IDictionary.IsFixedSize
        /// </summary>
        public bool IsFixedSize
        {
            get { return false; }
        }

        /// <summary>
        /// IDictionary.IsReadOnly
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// IDictionary.Keys
        /// </summary>
        public ICollection Keys
        {
            get
            {
                _lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    // The wrapper references the live key collection rather than a copy and
                    // records the current version.
                    return new DictionaryCollection<string>(this, _dictionary.Keys);
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }
            }
        }

        //IDictionary.Remove

        /// <summary>
        /// IDictionary.Remove
        /// </summary>
        /// <param name="key">key</param>
        public void Remove(object key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            System.String stringKey = key as System.String;
            if (stringKey == null)
                throw new ArgumentException("key must be a string", "key");

            RemoveProperty(stringKey);
        }

        /// <summary>
        /// IDictionary.Values
        /// </summary>
        public ICollection Values
        {
            get
            {
                _lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    return new DictionaryCollection<object>(this, _dictionary.Values);
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// IDictionary indexer
        /// </summary>
        public object this[object key]
        {
            // Missing keys read as null, because GetProperty is given null as the default.
            get
            {
                if (key == null)
                    throw new ArgumentNullException("key");

                System.String stringKey = key as System.String;
                if (stringKey == null)
                    throw new ArgumentException("key must be a string", "key");

                // The internal method gets a reference to the old value. But we don't need it.
                return GetProperty(stringKey, null);
            }
            set
            {
                if (key == null)
                    throw new ArgumentNullException("key");

                System.String stringKey = key as System.String;
                if (stringKey == null)
                    throw new ArgumentException("key must be a string", "key");

                // The internal method gets a reference to the old value. But we don't need it here.
                // That way subsequent listeners don't hold the you can't touch that lock because I have it
                // issue.
                SetProperty(stringKey, value);
            }
        }

        /// <summary>
        /// IDictionary.CopyTo
        /// </summary>
        /// <param name="array">array</param>
        /// <param name="index">index</param>
        void ICollection.CopyTo(Array array, int index)
        {
            _lock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                ArrayList list = new ArrayList();
                // Converts pairs to DictionaryEntry so the target array receives the element type
                // IDictionary consumers expect; ArrayList.CopyTo throws if the array is too short
                // from index onwards.
                foreach (KeyValuePair<string, object> entry in _dictionary)
                    list.Add(new DictionaryEntry(entry.Key, entry.Value));

                list.CopyTo(array, index);
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        #endregion

        #region ObsoleteIDictionary Members
        public void CopyTo(DictionaryEntry[] array, int index)
        {
            ((ICollection)this).CopyTo(array, index);
        }
        #endregion


        #region ICollection Members

        /// <summary>
        /// ICollection.Count
        /// </summary>
        public int Count
        {
            get
            {
                _lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    return _dictionary.Count;
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// ICollection.IsSynchronized
        /// </summary>
        public bool IsSynchronized
        {
            // IsSynchronized is false and SyncRoot is the dictionary itself; the members above
            // synchronize on _lock instead.
            get { return false; }
        }

        /// <summary>
        /// ICollection.SyncRoot
        /// </summary>
        public object SyncRoot
        {
            get { return this; }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// IEnumerable.GetEnumerator
        /// </summary>
        /// <returns>IEnumerator</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
 

       

        #region Enumerator Classes
        /// <summary>
        /// Walks the snapshot taken by GetEnumerator but checks the owning dictionary's version on
        /// every member, so it fails after any mutation even though the snapshot itself is
        /// unaffected.
        /// </summary>
        private class DictionaryEnumerator : IDictionaryEnumerator, ICloneable
        {
            private readonly ulong _version;
            private readonly PropertyDictionary _config;
            private readonly IEnumerator<KeyValuePair<string, object>> _enumerator;
            public DictionaryEnumerator(PropertyDictionary config, IEnumerator<KeyValuePair<string, object>> enumerator)
            {
                _version = config._version;
                _config = config;
                _enumerator = enumerator;
            }

            #region IDictionaryEnumerator Members

            #region IDictionaryEnumerator Members

            public object Current
            {
                get { return Entry; }
            }

            public bool MoveNext()
            {
                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified during MoveNext.");
                }

                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified during Reset.");
                }

                _enumerator.Reset();
            }

            /// <summary>
            /// Builds a new DictionaryEntry from the current pair; Current returns it boxed.
            /// </summary>
            public DictionaryEntry Entry
            {
                get
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified during Entry.");
                    }

                    KeyValuePair<string, object> current = _enumerator.Current;
                    return new DictionaryEntry(current.Key, current.Value);
                }
            }

            public object Key
            {
                get
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified during Key.");
                    }

                    return _enumerator.Current.Key;
                }
            }

            public object Value
            {
                get
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified during Value.");
                    }

                    return _enumerator.Current.Value;
                }
            }

            /// <summary>
            /// Works only when the underlying enumerator is cloneable. The copy shares the
            /// dictionary and records its version at cloning time, which the check below has just
            /// shown equals this one's.
            /// </summary>
            public Object Clone()
            {
                ICloneable ic = _enumerator as ICloneable;

                if (ic == null)
                {
                    throw new InvalidOperationException("Sorry, We didn't actually implement this clone method");
                }

                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified.");
                }

                IEnumerator<KeyValuePair<string, object>> enumerator = (IEnumerator<KeyValuePair<string, object>>)ic.Clone();
                return new DictionaryEnumerator(_config, enumerator);
            }

            #endregion
            #endregion
        }

        /// <summary>
        /// Applies the same version guard as DictionaryEnumerator, over the List copy made by
        /// DictionaryCollection.GetEnumerator.
        /// </summary>
        class CollectionEnumerator : IEnumerator, ICloneable
        {
            public CollectionEnumerator(PropertyDictionary config, IEnumerator enumerator)
            {
                _version = config._version;
                _config = config;
                _enumerator = enumerator;
            }
            
            #region IEnumerator Members

            public object Current
            {
                get
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified during Current.");
                    }

                    return _enumerator.Current;
                }
            }

            public bool MoveNext()
            {
                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified during MoveNext.");
                }

                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified during Reset.");
                }

                _enumerator.Reset();
            }

            public Object Clone()
            {
                ICloneable ic = _enumerator as ICloneable;

                if (ic == null)
                {
                    throw new InvalidOperationException("Sorry, We didn't actually implement this clone method");
                }

                if (_version != _config._version)
                {
                    throw new InvalidOperationException("Collection was modified.");
                }

                IEnumerator enumerator = (IEnumerator)ic.Clone();
                return new CollectionEnumerator( _config, enumerator);
            }

            #endregion
              private readonly ulong _version;
              private readonly PropertyDictionary _config;
              private readonly IEnumerator _enumerator;
        }

        /// <summary>
        /// Live view over the dictionary's key or value collection. Its version is fixed when Keys
        /// or Values is read, so CopyTo and GetEnumerator work only until the next mutation.
        /// </summary>
        private class  DictionaryCollection<T> : ICollection
        {
            public DictionaryCollection(PropertyDictionary config, ICollection<T> collection)
            {
                _config = config;
                _version = _config._version;
                _collection = collection;
            }

            #region ICollection Members

            public void CopyTo(Array array, int index)
            {
                _config._lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified");
                    }

                    // Sized from the dictionary count, which matches the wrapped collection while
                    // the version is unchanged and the reader lock is held. Items go to array
                    // positions from index onwards: keys a and b with index 3 land in slots 3 and
                    // 4. SetValue throws if the array is too short or of an incompatible type.
                    T[] items = new T[_config._dictionary.Count];
                    _collection.CopyTo(items, 0);

                    for (int i = 0; i < items.Length; i++)
                    {
                        array.SetValue(items[i], i + index);
                    }
                }
                finally
                {
                    _config._lock.ReleaseReaderLock();
                }
            }

            /// <summary>
            /// Reads the live count without a version check, so it reflects mutations made after
            /// the view was taken.
            /// </summary>
            public int Count
            {
                get
                {
                    _config._lock.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        return _collection.Count;
                    }
                    finally
                    {
                        _config._lock.ReleaseReaderLock();
                    }
                }
            }

            public bool IsSynchronized
            {
                get { return _config.IsSynchronized; }
            }

            public object SyncRoot
            {
                get { return _config.SyncRoot; }
            }

            #endregion

            #region IEnumerable Members

            public IEnumerator GetEnumerator()
            {
                _config._lock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    if (_version != _config._version)
                    {
                        throw new InvalidOperationException("Collection was modified");
                    }

                    // Copies into a List under the reader lock so the returned enumerator does not
                    // hold the lock.
                    return new CollectionEnumerator(_config, new List<T>(_collection).GetEnumerator());
                }
                finally
                {
                    _config._lock.ReleaseReaderLock();
                }
            }

            #endregion
            private readonly ulong _version;
            private readonly PropertyDictionary _config;
            private readonly ICollection<T> _collection;
        }

        #endregion
    }
}
