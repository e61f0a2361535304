/*
 * Carries the property name from PropertyChangedEventArgs, plus the kind of change and the values
 * before and after it.
 */
using System.ComponentModel;
using System;

namespace PrinterHost
{
    /// <summary>
    /// Event data for a change of a property value.
    /// </summary>
    [Serializable()]
    public class PropertyValueChangedEventArgs : PropertyChangedEventArgs
    {
        public readonly object NewValue;
        /// <summary>
        /// Null both for a key that was absent and for one that held null; NewValue is null for
        /// deletions.
        /// </summary>
        public readonly object OldValue;
        public readonly ChangeType ChangeType;
        public PropertyValueChangedEventArgs(string propertyName, ChangeType type, object oldValue, object newValue)
            : base(propertyName)
        {
            ChangeType = type;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
