/*
 * Keeps named property values, each stamped with the time it was written, and collects every
 * change since the last CompletedUpdate into a dirty list. CompletedUpdate hands that batch to
 * Updated subscribers and then empties it. Calling BeginUpdate first makes every write until
 * CompletedUpdate carry the same timestamp. Most members lock on the value table, so reads and
 * writes from several threads do not interleave within one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
    internal class PropertyBag : MarshalByRefObject, ITemporalPropertyBag, IForcePropertyUpdate, IPropertyBagUpdate
    {
        /// <summary>
        /// Change records gathered since the last CompletedUpdate, in the order the writes
        /// happened.
        /// </summary>
        private readonly List<ChangedProperty> _dirtyList = new List<ChangedProperty>();
        /// <summary>
        /// Maps each property name to a TimeAndValue.
        /// </summary>
        private readonly Hashtable _values = new Hashtable();

        private bool _updateInProgress;
        private DateTime _beginUpdateTime;

        #region IForcePropertyUpdate Members

        /// <summary>
        /// Force a property to update to the specified value.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="newValue">The new value of the property.</param>
        public void ForceUpdate(string propertyName, object newValue)
        {
            // Unlike the indexer setter, this adds a change record even when the new value equals
            // the old one.
            lock (_values)
            {
                object oldValue = this[propertyName];
                _values[propertyName] = new TimeAndValue(UpdateTime, newValue);
                _dirtyList.Add(new ChangedProperty(propertyName, oldValue, newValue));
            }
        }
        #endregion

        #region IPropertyBagUpdate Members

        public event PropertyBagUpdated Updated;

        #endregion

        #region Internal members only

        internal IDictionary Dictionary
        {
            get
            {
                // The copy drops timestamps, so later writes to the bag do not show in the
                // returned dictionary.
                Hashtable results = new Hashtable();
                TimeAndValue tav;

                lock (_values)
                {
                    foreach(string key in _values.Keys)
                    {
                        tav = _values[key] as TimeAndValue;
                        results.Add(key, tav == null ? null : tav.Value);
                    }
                }

                return results;
            }
        }

        #endregion

        #region Private members

        private DateTime UpdateTime
        {
            // Between BeginUpdate and CompletedUpdate, every write shares the begin time.
            // Otherwise each write gets the current time.
            get { return _updateInProgress ? _beginUpdateTime : DateTime.Now; }
        }
        #endregion

        #region IPropertyBag Members

        public void BeginUpdate()
        {
            lock (this)
            {
                _beginUpdateTime = DateTime.Now;
                _updateInProgress = true;
            }
        }

        public void CompletedUpdate()
        {
            lock (_values)
            {
                // Handlers receive an array copy, so clearing the list on the next line does not
                // empty what they were given. Changes made without BeginUpdate also wait here
                // until the next CompletedUpdate.
                if (_dirtyList.Count > 0) OnUpdated(_dirtyList.ToArray());
                _dirtyList.Clear();
                _updateInProgress = false;
            }
        }

        public bool Contains(string propertyName)
        {
            bool result;
            lock (_values)
            {
                result = _values.Contains(propertyName);
            }
            return result;
        }

        public string[] Keys {
            get
            {
                lock (_values)
                {
                    var results = new string[_values.Count];
                    _values.Keys.CopyTo(results, 0);
                    return results;
                }
            }
        }

        public object this[string propertyName]
        {
            get
            {
                TimeAndValue timeAndValue;
                object result;

                lock (_values)
                {
                    // A missing key and a stored null both read as null. Contains tells them
                    // apart.
                    if (!_values.ContainsKey(propertyName)) return null;
                    timeAndValue = _values[propertyName] as TimeAndValue;
                    result = timeAndValue == null ? null : timeAndValue.Value;

                }
                
                return result;
            }
            set
            {
                lock (_values)
                {
                    // Reading through the indexer takes the same lock again, which is allowed
                    // because a Monitor is reentrant on the owning thread.
                    object oldValue = this[propertyName];
                    _values[propertyName] = new TimeAndValue(UpdateTime, value);
                    // The timestamp is refreshed even when nothing changed. For example, writing 5
                    // over 5 updates the time but adds no change record.
                    if (AreDifferent(oldValue, value)) _dirtyList.Add(new ChangedProperty(propertyName, oldValue, value));
                }
            }
        }

        public void Remove(string propertyName)
        {
            lock (_values)
            {
                if (!_values.ContainsKey(propertyName)) return;

                var tav = _values[propertyName] as TimeAndValue;
                // Removing a name that is absent records nothing and raises nothing later.
                if (tav == null) return;

                var cp = new ChangedProperty(propertyName, tav.Value, null);
                // The flag tells a removal apart from a write of null, since both have a null new
                // value.
                cp.IsRemoved = true;
                _dirtyList.Add(cp);
                _values.Remove(propertyName);
            }
        }
        #endregion

        #region ITemporalPropertyBag Members

        public TimeAndValue Lookup(string propertyName)
        {
            TimeAndValue result;
            lock (_values)
            {
                // The Hashtable indexer returns null for a missing key, so a missing name gives
                // null rather than an exception.
                result = _values[propertyName] as TimeAndValue;
            }
            return result;
        }

        #endregion

        private static bool AreDifferent(object oldValue, object newValue)
        {
            // if both values are null then they are the same
            if (oldValue == null && newValue == null) return false;

            // if only one is null then it is different.
            if (oldValue == null || newValue == null) return true;

            Type oldType = oldValue.GetType();
            Type newType = newValue.GetType();
            // Arrays of the same runtime type are compared element by element, recursing into
            // nested arrays. Arrays of different types fall through to Equals, which for arrays is
            // reference equality, so an int[] and a long[] holding the same numbers count as
            // different.
            if (oldType == newType && oldType.IsArray) return AreArraysDifferent((Array)oldValue, (Array)newValue);

            return (!oldValue.Equals(newValue));
        }

        private static bool AreArraysDifferent(Array oldArray, Array newArray)
        {
            // shortcut the search if the lengths are different
            if (oldArray.Length != newArray.Length) return true;

            for (int i = 0; i < oldArray.Length; i++)
            {
                if (AreDifferent(oldArray.GetValue(i), newArray.GetValue(i))) return true;
            }

            return false;
        }

        protected virtual void OnUpdated(ChangedProperty[] updates)
        {
            // With no subscribers, the batch is simply dropped, because CompletedUpdate clears the
            // list afterwards anyway.
            if (Updated == null) return;
            Updated(updates);
        }

        #region Remoting

        public override object InitializeLifetimeService()
        {
            // A null lease keeps a remoted instance from being released when a lifetime lease runs
            // out.
            return null;
        }
        #endregion
    }
}
