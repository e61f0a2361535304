/*
 * Wraps a PropertyDictionary and records each effective change to it as an ordered list of Change
 * entries, which callers drain with ClearChanges. Derived classes read and write through the
 * protected members, which all act on the inner dictionary. The dictionary's Changed event feeds
 * _props_Changed, which drops writes that leave a value equal to the old one. BeginUpdate and
 * CompletedUpdate append markers to the same list, so the log keeps writes and markers in the
 * order they happened.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace PrinterHost
{
    /// <summary>
    /// PropertyBag remoting serialization helper
    /// </summary>
    internal abstract class ChangeLoggingDictionary
    {
        /// <summary>
        /// Holds the current values; every write to it raises Changed, which is the only way
        /// entries reach _changes apart from the two update markers.
        /// </summary>
        private PropertyDictionary _props = new PropertyDictionary();
        /// <summary>
        /// Pending log, oldest first; only ClearChanges empties it, so entries build up across any
        /// number of writes until a caller drains them.
        /// </summary>
        private List<Change> _changes = new List<Change>();

        public ChangeLoggingDictionary()
        {
            _props.Changed += new System.EventHandler<PropertyValueChangedEventArgs>(_props_Changed);

        }

        /// <summary>
        /// SetState runs before the handler is attached, so the initial values are stored without
        /// producing log entries; a null array leaves the dictionary empty.
        /// </summary>
        public ChangeLoggingDictionary(KeyAndValue[] values)
        {
            if (values != null) SetState(values);

            _props.Changed += new System.EventHandler<PropertyValueChangedEventArgs>(_props_Changed);

        }


        /// <summary>
        /// Writes only the given keys; keys already present but missing from values are kept. After
        /// construction each write that changes a value is logged, which is why Driver.SetState
        /// clears the logs right after calling it.
        /// </summary>
        public void SetState(KeyAndValue[] values)
        {
            foreach (KeyAndValue e in values)
            {
                _props[e.Key] = e.Value;
            }
        }

        /// <summary>
        /// Returns a snapshot of the log and empties it, so a second call with no writes in between
        /// returns an empty array.
        /// </summary>
        public Change[] ClearChanges()
        {
            Change[] changes = _changes.ToArray();

            _changes.Clear();
            return changes;
        }

        protected object GetValue(string key)
        {
            return _props[key];
        }
        protected void Remove(string key)
        {
            _props.Remove(key);
        }
        protected void SetValue(string key, object value)
        {
            _props[key] = value;
        }

        protected bool Contains(string key)
        {
            return _props.Contains(key);
        }

        /// <summary>
        /// Copies the keys into a new array, so callers can modify the dictionary while looping
        /// over the result.
        /// </summary>
        protected string[] Keys
        {
            get
            {
                string[] keys = new string[_props.Keys.Count];

                _props.Keys.CopyTo(keys,0);
                return keys;
            }
        }
        protected void Clear()
        {
            _props.Clear();
        }

        protected System.Collections.IDictionary CloneDictionary()
        {
            return _props.CloneDictionary();
        }

        /// <summary>
        /// Returns the live inner dictionary, not a copy; writes made through it are logged like
        /// any others.
        /// </summary>
        protected System.Collections.IDictionary GetDictionary()
        {
            return _props;
        }

        /// <summary>
        /// Appends a marker with no property name; together with CompletedUpdate's Publish marker
        /// it brackets the changes written between the two calls.
        /// </summary>
        protected void BeginUpdate()
        {
            _changes.Add(new Change(ChangeType.BeginUpdate, null));
        }

        protected void CompletedUpdate()
        {
            _changes.Add(new Change(ChangeType.Publish, null));
        }

        private void _props_Changed(object sender, PropertyValueChangedEventArgs e)
        {
            // Deletions are always logged, even for a key that did not exist; additions and
            // modifications are dropped when the new value equals the old. Example: writing 5 over
            // a stored 5 adds nothing, while writing 6 adds an AddedOrModified entry carrying 6.
            if (e.ChangeType == ChangeType.AddedOrModified && !AreDifferent(e.OldValue, e.NewValue))
            {
                return;
            }

            // For a deletion e.NewValue is null, so the entry carries no value.
            _changes.Add(new Change(e.ChangeType, e.PropertyName, e.NewValue));
        }

        /// <summary>
        /// Null equals null. Otherwise, values of the same array type are compared element by
        /// element, and everything else falls back to Equals.
        /// </summary>
        private static bool AreDifferent(object oldValue, object newValue)
        {
            // objects can be null
            if (oldValue == null && newValue == null)
            {
                return false;
            }

            // one object can be null at a time
            if (oldValue == null || newValue == null)
            {
                return true;
            }

            Type oldType = oldValue.GetType();
            Type newType = newValue.GetType();

            // Example: two distinct int[] {1, 2} arrays count as equal here, so storing an equal
            // array again logs nothing; an int[] and a long[] skip this branch and go to Equals.
            if (oldType == newType && oldType.IsArray == true)
            {
                return AreArraysDifferent((Array)oldValue, (Array)newValue);
            }

            // object types must be the same
            return !oldValue.Equals(newValue);
        }

        /// <summary>
        /// Checks the length first, then each element through AreDifferent, so nested arrays are
        /// compared recursively and the first differing element ends the scan.
        /// </summary>
        private static bool AreArraysDifferent(Array oldArray, Array newArray)
        {
            if (oldArray.Length != newArray.Length)
            {
                return true;
            }

            for (int i = 0; i < oldArray.Length; i++)
            {
                if (AreDifferent(oldArray.GetValue(i), newArray.GetValue(i)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
