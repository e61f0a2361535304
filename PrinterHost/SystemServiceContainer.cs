/*
 * Name-keyed registry of services that Driver and DriverEnum fill and pass to
 * CachedConnectivityService and NodeCallback, which look services up by name.
 */
using System;
using System.Collections;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Utilities;
using System.Globalization;

namespace PrinterHost
{
    internal class SystemServiceContainer: IConnectivityService,ISystemServiceContainer
    {
        /// <summary>
        /// A Hashtable, so Add throws ArgumentException on a repeated name, and GetService returns
        /// null for a name that was never added.
        /// </summary>
        private IDictionary _services = new Hashtable();

        public void Add(string name, object service)
        {
            _services.Add(name, service);
        }

        #region IServiceProvider Members
        public object GetService(string name)
        {
            return _services[name];
        }

        #endregion
        #region IConnectivityService Members
        public void Close()
        {
            throw new NotImplementedException();
        }

        public object[] GetServices(Type interfaceType)
        {
            throw new NotImplementedException();
        }

        public bool IsConnected
        {
            // Returns true whatever happens, so consumers checking the connection always see it as
            // connected.
            get { return true; }
        }

        public ISecurityToken LogIn(string user, string password, string appName, CultureInfo culture, CultureInfo uiCulture)
        {
            throw new NotImplementedException();
        }

        void IConnectivityService.LogOut(ISecurityToken token)
        {
            throw new NotImplementedException();
        }

        Version IConnectivityService.Version
        {
            get { throw new NotImplementedException(); }
        }

        #endregion
    }
}
