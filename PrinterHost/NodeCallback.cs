/*
 * Gives a driver its node context. It returns a fixed URI, ID and system service container, and
 * hands out the driver configuration through GetService. GetService picks by exact type.
 * ISystemServiceContainer returns the container, and IDictionary returns the configuration
 * dictionary. IPlugInConfig returns the DriverConfig itself. Any other type yields null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Api.Devices;

using log4net;


namespace PrinterHost
{
    class NodeCallback : INodeCallback
    {
        private DriverConfig _dc;
        private string _uri;
        private Guid _id;

        public NodeCallback(ISystemServiceContainer ssc, DriverConfig dc, string uri, Guid id)
        {
            _dc = dc;
            _ssc = ssc;
            _uri = uri;
            _id = id;
        }

        #region IID Members

        public string Name
        {
            // Reading Name always throws NotImplementedException.
            get { throw new NotImplementedException(); }
        }

        private ISystemServiceContainer _ssc = null;

        public ISystemServiceContainer SystemServiceContainer
        {
            get { return _ssc; }
        }

        public string URI
        {
            get { return _uri; }
        }

        public Guid ID
        {
            get { return _id; }
        }

        #endregion

        #region IServiceProvider Members

        public object GetService(Type serviceType)
        {
            // Types are compared with ==, so a request for a base or derived interface of these
            // types returns null.
            if (serviceType == typeof(ISystemServiceContainer))
            {
                return _ssc;
            }

            if (serviceType == typeof(IDictionary))
            {
                // Returns the dictionary from DriverConfig.Configuration, not the DriverConfig
                // itself. Change events are raised only through the IPlugInConfig route.
                return _dc.Configuration;
            }

            if (serviceType == typeof(IPlugInConfig))
            {
                return _dc;
            }

            return null;
        }

        #endregion
    }
}
