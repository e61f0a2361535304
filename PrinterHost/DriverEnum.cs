using System;
using System.Collections.Generic;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Api;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api.Utilities;
using System.Security.AccessControl;
using PrinterHost;

namespace PrinterHost
{
    public interface IDriverEnum
    {
        DeviceDriverInfo[] GetSupportedDevices(KeyAndValue[] systemProperties, string uri);
    }

    /// <summary>
    /// DriverEnum is different from DriverHostService in that the host is re-acquired
    /// every time with every SOAP request.
    /// </summary>
    public class DriverEnum : MarshalByRefObject, IDriverEnum
    {
        public override object InitializeLifetimeService()
        {
            // Return null so that singleton object stays alive as long as app domain
            // allows.
            return null;
        }

        /// <summary>
        /// Static, so one factory per uri is shared by every instance and kept for the app domain's
        /// lifetime.
        /// </summary>
        static Dictionary<string, IDeviceDriverFactory> _factories = new Dictionary<string, IDeviceDriverFactory>();

        #region IDriverEnum Members

        public DeviceDriverInfo[] GetSupportedDevices(KeyAndValue[] systemProperties, string uri)
        {
            IDeviceDriverFactory factory;
            // Lookup and creation share one lock, so concurrent calls for a new uri create only
            // one factory. If creation throws, nothing is cached.
            lock (_factories)
            {
                if (!_factories.TryGetValue(uri, out factory))
                {
                    factory = (IDeviceDriverFactory)TypeProvider.Instance.CreateInstance(uri);
                    _factories.Add(uri, factory);
                }
            }


            // Provides the system properties to the driver factory
            SystemServiceContainer ssc = new SystemServiceContainer(); 
            {
                ssc.Add("SystemProperties", new SystemProperties(systemProperties));
            }

            // The service is global, so one enumeration at a time uses its own system properties.
            lock (_factories)
            {
                // The global service is set and the enumeration runs inside the same lock, so
                // another call cannot replace the service mid-enumeration.
                ConnectivityClient.Service = new CachedConnectivityService(ssc);

                return factory.GetSupportedDevices();
            }
        }

        #endregion
    }


}
