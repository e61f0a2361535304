/*
 * Exposes the change-logging dictionary to drivers as an IPropertyBagUpdate, forwarding each
 * member to the protected base members so every write lands in the base change log.
 */
using System.Collections.Generic;
using GARMETEC.Service.Devices.Interfaces;

namespace PrinterHost
{
    /// <summary>
    /// PropertyBag remoting serialization helper
    /// </summary>
    internal class PropertyBag : ChangeLoggingDictionary, IPropertyBagUpdate
    {
        public PropertyBag(KeyAndValue[] values)
            : base(values)
        {
        }

        #region IPropertyBagUpdate Members

        public void BeginUpdate()
        {
            base.BeginUpdate();
        }

        public void CompletedUpdate()
        {
            base.CompletedUpdate();
        }

        public void Remove(string propertyName)
        {
            base.Remove(propertyName);
        }

        #endregion
        #region IPropertyBag Members

        /// <summary>
        /// Reading a missing property returns null; setting one adds or overwrites it and logs the
        /// change if the value differs.
        /// </summary>
        public object this[string propertyName]
        {
            get { return GetValue(propertyName); }
            set { SetValue(propertyName, value); }
        }

        #endregion

    }
}
