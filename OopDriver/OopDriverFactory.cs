/*
 * A device driver factory that works through a separate PrinterHost process. Listing devices sends
 * the system properties, as KeyAndValue pairs, together with the factory URI to a remote
 * DriverEnum service, which its ProcessManager starts on first use. Creating a driver first makes
 * sure the back channel exists, then builds a type id from the URI and the model. Without a
 * factory URI, the factory lists nothing, creates nothing and reports no UI factory.
 */
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api;
using PrinterHost;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using log4net;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Core.Utilities;

namespace OopDriver
{
    public class OopDriverFactory : IDeviceDriverFactory, IPlugInUIFactoryProvider, IThreadSafe
    {
        private string _factoryUri;

        private ProcessManager<IDriverEnum> _pm = new ProcessManager<IDriverEnum>("DriverEnum", typeof(DriverEnum));

        public OopDriverFactory()
        {
            _factoryUri = null;
        }

        public OopDriverFactory(string factoryUri)
        {
            _factoryUri = factoryUri;
        }

        #region IDeviceDriverFactory Members

        public DeviceDriverInfo[] GetSupportedDevices()
        {
            if (_factoryUri == null)
            {
                return new DeviceDriverInfo[0];
            }

            try
            {
                KeyAndValue[] sysprops = DictionaryUtils.GetSystemProperties(ConnectivityClient.Service.SystemProperties);

                DeviceDriverInfo[] ddi = _pm.GetDriver().Client.GetSupportedDevices(sysprops, _factoryUri);
                return ddi;
            }
            catch (RemotingException)
            {
                // Close only forgets the host and its proxy, so the next call starts a fresh host;
                // the exception still reaches the caller.
                _pm.Close();
                throw;
            }
        }

        public IDeviceDriver Create(string modelInfo)
        {
            if (_factoryUri == null)
            {
                return null;
            }
            // Registers the IPC channel before any driver is made; after the first time, this
            // returns at once.
            BackChannel.Initialize();

            string typeid = TypeIdBuilder.Build(_factoryUri, modelInfo);
            return new OopDriver(typeid);
        }

        #endregion

        #region IThreadSafe Members

        public bool ThreadSafe
        {
            get { return true; }
        }

        #endregion

        #region IPlugInUIFactoryProvider Members

        public string UIFactoryTypeId
        {
            get 
            {
                if (_factoryUri == null)
                {
                    return null;
                }

                string typeid = PlugInFactoryProvider.GetPlugInUIFactory(TypeProvider.Instance, _factoryUri);
                return typeid;
            }
        }

        #endregion

    }
}
