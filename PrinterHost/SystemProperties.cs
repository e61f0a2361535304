/*
 * Exposes a driver's system properties as a ChangeLoggingDictionary behind ISystemProperties.
 * Reads and writes go through the base GetValue, SetValue and Remove. GetProperty adds fallbacks:
 * it returns the caller's default whenever the key is missing, the value is null, or the value is
 * not of the requested type.
 */
using System;
using System.Collections.Generic;

using GARMETEC.Service.Api;
using System.Globalization;

namespace PrinterHost
{
    class SystemProperties : ChangeLoggingDictionary,
        ISystemProperties
    {
        #region ISystemProperties Members

        public SystemProperties(KeyAndValue[] values)
            : base(values)
        {
        }

        public void Delete(string key)
        {
            this.Remove(key);
        }

        public object GetProperty(string propertyName, Type requiredType, object defaultValue)
        {
            if (!Contains(propertyName))
            {
                return defaultValue;
            }

            object val = GetValue(propertyName);

            if (val == null)
            {
                return defaultValue;

            }

            // For example, a stored int 5 requested as typeof(object) returns 5, but requested as
            // typeof(string) it returns defaultValue.
            if (requiredType.IsAssignableFrom(val.GetType()))
            {
                return val;
            }

            return defaultValue;
        }

        /// <summary>
        /// Hides the base Keys with the same string array, so the interface can expose it.
        /// </summary>
        public new string[] Keys
        {
            get { return base.Keys; }
        }

        public object this[string propertyName]
        {
            get
            {
                // Unlike GetProperty, this getter applies no default and no type check. Whatever
                // GetValue does for a missing key happens here.
                return GetValue(propertyName);
            }
            set
            {
                SetValue(propertyName, value);
            }
        }

        #endregion

        #region IPublisher Members

        public string GetName(CultureInfo ci)
        {
            // Returns the same English name whatever culture is passed.
            return "System Properties Service";
        }

        #endregion
    }
}
