// Stand-in for the service program's remote connectivity service (the maker's is not to be had): the
// program serves itself to remote clients (ConnectivityClient, e.g. PTExport) over a .NET Remoting TCP
// channel on port 41921, or the port the environment variable NGW_CONNECTIVITY_PORT names. A client logs
// in against the sign-in stand-in; its session then goes with each call and is checked on GetService.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Exceptions;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace ServiceHost
{
	class ConnectivityService : MarshalByRefObject, IConnectivityService, ISystemServiceContainer
	{
		readonly ICoreConnectivityManagement _services;
		readonly SignIn _signIn;

		public ConnectivityService(ICoreConnectivityManagement services, SignIn signIn)
		{
			_services = services;
			_signIn = signIn;
		}

		public bool IsConnected
		{
			get { return _services.IsRunning; }
		}

		public Version Version
		{
			get { return ConnectivityClient.Version; }
		}

		/// <summary>The new session's token; null when the user or password is refused.</summary>
		public ISecurityToken LogIn(string user, string password, string appName, CultureInfo culture, CultureInfo uiCulture)
		{
			return _signIn.CoreLogOn(user, password, appName, culture, uiCulture);
		}

		public void LogOut(ISecurityToken token)
		{
			_signIn.CoreLogOff(token);
		}

		/// <summary>Nothing is held per client.</summary>
		public void Close()
		{
		}

		/// <summary>The named system service for a caller whose session is open.</summary>
		public object GetService(string name)
		{
			CheckSession();
			return _services.GetService(name);
		}

		public object[] GetServices(Type interfaceType)
		{
			CheckSession();
			return new List<ISystemService>(_services.Services).FindAll(interfaceType.IsInstanceOfType).ToArray();
		}

		void CheckSession()
		{
			ISecurityToken token = SecurityHelper.CallContext;
			if (token == null || _signIn.GetToken(token.SessionID) == null)
				throw new AccessDeniedException("Log in to the service first.");
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	public partial class Host
	{
		const int DEFAULT_CONNECTIVITY_PORT = 41921;

		TcpChannel _channel;
		ConnectivityService _connectivity;

		/// <summary>Serves the host to remote clients; a port in use is reported and the host goes on.</summary>
		void OpenConnectivity()
		{
			string setting = Environment.GetEnvironmentVariable("NGW_CONNECTIVITY_PORT");
			int port = string.IsNullOrEmpty(setting) ? DEFAULT_CONNECTIVITY_PORT : int.Parse(setting);
			try
			{
				Hashtable properties = new Hashtable();
				properties["name"] = "ServiceHost";
				properties["port"] = port;
				_channel = new TcpChannel(properties, null, null);
				ChannelServices.RegisterChannel(_channel, false);
				_connectivity = new ConnectivityService(_services, _signIn);
				RemotingServices.Marshal(_connectivity, ConnectivityClient.SERVICE_OBJECT_NAME);
			}
			catch (Exception e)
			{
				_out.WriteLine("The connectivity service cannot serve on port {0}: {1}", port, e.Message);
				CloseConnectivity();
			}
		}

		void CloseConnectivity()
		{
			if (_connectivity != null)
				RemotingServices.Disconnect(_connectivity);
			if (_channel != null)
			{
				_channel.StopListening(null);
				ChannelServices.UnregisterChannel(_channel);
			}
			_channel = null;
			_connectivity = null;
		}
	}
}
