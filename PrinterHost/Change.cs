/*
 * Describes one change as a change type paired with a key and value. The two-argument and
 * three-argument constructors differ only in whether the caller builds the KeyAndValue. The
 * parameterless constructor leaves the type Undefined and the value null.
 */
using System;

namespace PrinterHost
{
    [Serializable]
    public class Change
    {
        public ChangeType ChangeType;
        public KeyAndValue NewValue;

        public Change()
        {
            ChangeType = ChangeType.Undefined;
            NewValue = null;
        }

        public Change(ChangeType type, KeyAndValue kav)
        {
            ChangeType = type;
            NewValue = kav;
        }

        public Change(ChangeType type, string key, object value)
        {
            ChangeType = type;
            // Wraps the key and value in a new KeyAndValue, so callers need not build one
            // themselves.
            NewValue = new KeyAndValue(key, value);
        }
    }

    [Serializable()]
    public class KeyAndValue
    {
        public string Key;
        /// <summary>
        /// Typed as object, so any value can be stored here. Readers must cast or type-check it.
        /// </summary>
        public object Value;

        public KeyAndValue()
        {
            Key = null;
            Value = null;
        }

        public KeyAndValue(string key, object value)
        {
            Key = key;
            Value = value;
        }

    }
}
