/*
 * Hosts one device driver. It builds the property bag, system properties and configuration from a
 * DriverState, then creates the driver through the factory named by the driver URI and initializes
 * it. The host then pushes new state with SetState and runs named verbs. Through CreateResult it
 * reads back only the changes made since the last state push or result. Both the constructor and
 * SetState assign the process-wide ConnectivityClient.Service to a wrapper over this instance's
 * service container, because DriverEnum and other Driver instances replace that same global.
 */
using System;

using GARMETEC.PlugIns;
using GARMETEC.Service.Devices.Interfaces;
using System.IO;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Api;

namespace PrinterHost
{
    class Driver : IDisposable
    {
        DriverConfig _dc;
        SystemProperties _sp;
        PropertyBag _pbu;
        IDeviceDriver _driver;
        readonly Guid _id;
        string _driverUri;
        SystemServiceContainer _ssc;

        /// <summary>
        /// Order matters here. _sp must exist before CreateServiceContainer registers it. The
        /// connectivity service is set before the factory and driver are created, so they can
        /// already reach it. Configuration is assigned before Init, so the driver sees it while
        /// initializing.
        /// </summary>
        public Driver(string driverUri, DriverState state)
        {
            _driverUri = driverUri;
            _id = state.Id;
            _pbu = new PropertyBag(state.PropertyBag);
            _sp = new SystemProperties(state.SystemProperties);

            _ssc = CreateServiceContainer();
            ConnectivityClient.Service = new CachedConnectivityService(_ssc);

            _dc = new DriverConfig(state.Configuration);

            NodeCallback callback = new NodeCallback(_ssc, _dc, driverUri, state.Id);

            // Splits the URI into the factory type id used to create the factory and the
            // configuration passed to the factory's Create.
            TypeIdToken token = TypeIdParser.ParseToken(driverUri);

            IDeviceDriverFactory factory = (IDeviceDriverFactory)TypeProvider.Instance.CreateInstance(token.FactoryId);
            _driver = factory.Create(token.Configuration);

            IConfigurable configurable = _driver as IConfigurable;
            if (configurable != null)
            {
                configurable.Configuration = _dc.Configuration;
            }

            // send in all configuration properties to the driver.
            _driver.Init(_pbu, callback);
        }

        /// <summary>
        /// Each time from host-driver to, node-manager, should
        /// clear out the pending events.
        /// </summary>
        /// <param name="state"></param>
        public void SetState(DriverState state)
        {
            // Each Set* call logs the differences from the current values; keys missing from the
            // new state stay in place.
            _pbu.SetState(state.PropertyBag);
            _sp.SetState(state.SystemProperties);
            _dc.SetState(state.Configuration);

            // Clean out the deltas we currently found from
            // the Set* above.
            _pbu.ClearChanges();
            _sp.ClearChanges();
            _dc.ClearChanges();

            // Takes the global service back, since another Driver or DriverEnum may have replaced
            // it since this instance last set it.
            ConnectivityClient.Service = new CachedConnectivityService(_ssc);
        }

        // signal verbs

        public string[] Verbs
        {
            // Asks the driver for a new set of verbs on every read. A driver that is not an
            // IVerbFactory, or that returns null or no verbs, yields an empty array.
            get 
            {
                IVerbFactory factory = _driver as IVerbFactory;
                if (factory == null)
                    return new String[0];

                IVerbExecute[] verbs = factory.CreateVerbs();
                if (verbs == null || verbs.Length == 0)
                    return new String[0];

                string[] names = new string[verbs.Length];

                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = verbs[i].Name;
                }
                return names;
            }
        }
        public ICommandExecute CreateCommand(string verbName)
        {
         
            // Finds the first verb whose name matches exactly, by case-sensitive ordinal
            // comparison, and returns a new command from it. Returns null when the driver has no
            // verbs or none matches.
            IVerbFactory factory = _driver as IVerbFactory;
           
            IVerbExecute[] verbs = factory == null ? null : factory.CreateVerbs();
            if (verbs == null)
                return null;
            foreach (IVerbExecute verb in verbs)
            {
                if (verb.Name == verbName)
                {
                    return verb.CreateCommand();
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the pending changes into a new result.
        /// </summary>
        public DriverResult CreateResult()
        {
            // Draining the three logs means a second call with no changes in between returns empty
            // change arrays.
            DriverResult result = new DriverResult();
            result.State = new CallResult();
            result.State.PropertyBag = _pbu.ClearChanges();
            result.State.SystemProperties = _sp.ClearChanges();
            result.State.Configuration = _dc.ClearChanges();
            return result;
        }

        /// <summary>
        /// Registers services under fixed names that consumers look up through GetService; the
        /// Hashtable would reject a repeated name, and each name here is added once.
        /// </summary>
        private SystemServiceContainer CreateServiceContainer()
        {
            NodeManagerStub nodeManager = new NodeManagerStub();
            ISettingsManager settings = TypeProvider.CreateInstance<ISettingsManager>(@"SystemService.Settings");

            SystemServiceContainer container = new SystemServiceContainer();
            container.Add("SystemProperties", _sp);
            container.Add("Node Manager", nodeManager);
            container.Add("Settings Manager", settings);
            container.Add("Type Manager", TypeProvider.Instance);

            return container;
        }



        #region IDisposable Members

        /// <summary>
        /// Only the driver is disposed, and only if it implements IDisposable; the property stores
        /// are left as they are.
        /// </summary>
        public void Dispose()
        {
            IDisposable di = _driver as IDisposable;
            if (di != null)
            {
                di.Dispose();
            }
        }

        #endregion
    }



}
