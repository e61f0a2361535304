/*
 * Holds a driver's configuration as a ChangeLoggingDictionary and exposes it through
 * IPlugInConfig. SetProperty and RemoveProperty first change the dictionary and then raise Changed
 * with the affected key name. Reads go straight to the base dictionary and raise nothing.
 * Subscriptions to Changed are updated without locks, so handlers can be added or removed from any
 * thread while OnChanged is raising the event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using GARMETEC.Service.Api;

namespace PrinterHost
{
    class DriverConfig : ChangeLoggingDictionary, IPlugInConfig
    {
        #region IPlugInConfig Members

        private EventHandler<PropertyChangedEventArgs> _changed;

        public DriverConfig(KeyAndValue[] values)
            : base(values)
        {
        }

        #endregion


        public event EventHandler<PropertyChangedEventArgs> Changed
        {
            add
            {
                EventHandler<PropertyChangedEventArgs> oldValue = _changed;
                // Lock-free subscribe loop. It builds the combined delegate from the value it last
                // saw. CompareExchange stores that delegate only if the field still holds that
                // same value. If another thread changed the field in between, the loop retries
                // from the newer value, so neither thread's subscription is lost.
                for (; ; )
                {
                    EventHandler<PropertyChangedEventArgs> current = System.Threading.Interlocked.CompareExchange(ref _changed, oldValue + value, oldValue);
                    if (current == oldValue)
                    {
                        break;
                    }
                    oldValue = current;
                }
            }
            remove
            {
                EventHandler<PropertyChangedEventArgs> oldValue = _changed;
                // Same retry loop as add, but it removes the handler from whichever delegate is
                // current at the moment of the swap.
                for (; ; )
                {
                    EventHandler<PropertyChangedEventArgs> current = System.Threading.Interlocked.CompareExchange(ref _changed, oldValue - value, oldValue);
                    if (current == oldValue)
                    {
                        break;
                    }
                    oldValue = current;
                }
            }
        }

        public void Clear()
        {
            base.Clear();
        }

        public System.Collections.IDictionary CloneDictionary()
        {
            return base.CloneDictionary();
        }

        public bool Contains(string keyName)
        {
            return base.Contains(keyName);
        }

        /// <summary>
        /// A key that is present with a null value returns null, not defaultValue. Only an absent
        /// key falls back to the default.
        /// </summary>
        public object GetProperty(string name, object defaultValue)
        {
            if (base.Contains(name))
            {
                return this.GetValue(name);
            }

            return defaultValue;
        }

        public void RemoveProperty(string name)
        {
            // Changed is raised with this name even when the key was not present before the call.
            this.Remove(name);

            PropertyChangedEventArgs pcea = new PropertyChangedEventArgs(name);

            OnChanged(pcea);
        }

        public void SetProperty(string name, object value)
        {
            this.SetValue(name, value);

            PropertyChangedEventArgs pcea = new PropertyChangedEventArgs(name);

            OnChanged(pcea);
        }

        /// <summary>
        /// Returns true for a present key even if its stored value is null. Callers must check val
        /// separately.
        /// </summary>
        public bool TryGetValue(string name, out object val)
        {
            if (Contains(name))
            {
                val = GetValue(name);
                return true;
            }

            val = null;

            return false;
        }

        public System.Collections.IDictionary Configuration
        {
            get { return GetDictionary(); }
        }

        protected virtual void OnChanged(PropertyChangedEventArgs pcea)
        {
            // Copies the field into a local first, so a handler removed after the null check
            // cannot leave a null delegate to be invoked.
            EventHandler<PropertyChangedEventArgs> handler = _changed;
            if (null != handler) 
            {
                handler(this, pcea);
            }
        }

    }
}
