using System;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Interceptors;

namespace GARMETEC.Service.Api.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The system services a client uses, looked up by name.
	/// </summary>
	public interface IConnectivityClientService
	{
		INodeManager NodeManager { get; }

		ISystemProperties SystemProperties { get; }

		IJobSourceManager JobSourceManager { get; }

		IResourceRepositoryManager ResourceRepositoryManager { get; }

		IJobDataManager JobDataManager { get; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The client's way to the service program: in process (Service set by the host) or
	/// remote (Connect and LogIn).
	/// </summary>
	public static class ConnectivityClient
	{
		/// <summary>
		/// The logical call context slot that carries the caller's security token, also across
		/// remote calls.
		/// </summary>
		public const string SECURITY_TOKEN_SLOT = "GARMETEC.Service.SecurityToken";

		/// <summary>The object name the service program serves itself under.</summary>
		public const string SERVICE_OBJECT_NAME = "ConnectivityService";

		static IConnectivityClientService _service;
		static IConnectivityService _connection;
		static TcpClientChannel _channel;

		public static IConnectivityClientService Service
		{
			get { return _service; }
			set { _service = value; }
		}

		public static Version Version
		{
			get { return typeof(ConnectivityClient).Assembly.GetName().Version; }
		}

		/// <summary>
		/// Connects to the service program; throws ConnectivityClientException when it does not answer.
		/// </summary>
		public static void Connect(string host, int port)
		{
			try
			{
				lock (typeof(ConnectivityClient))
				{
					if (_channel == null)
					{
						_channel = new TcpClientChannel();
						ChannelServices.RegisterChannel(_channel, false);
					}
				}
				string url = string.Format("tcp://{0}:{1}/{2}", host, port, SERVICE_OBJECT_NAME);
				IConnectivityService connection = (IConnectivityService)Activator.GetObject(typeof(IConnectivityService), url);
				// The proxy is made without contacting the server: this first call does.
				if (!connection.IsConnected)
					throw new ConnectivityClientException("The service at " + url + " is not running.");
				_connection = connection;
				_service = new SystemServiceInterceptorManager(connection);
			}
			catch (ConnectivityClientException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new ConnectivityClientException(e.Message, e);
			}
		}

		/// <summary>
		/// Logs on to the connected service; the session then goes with every call.
		/// </summary>
		public static bool LogIn(string user, string password, string application)
		{
			if (_connection == null)
				throw new ConnectivityClientException("Not connected.");
			ISecurityToken token = _connection.LogIn(user, password, application, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
			if (token == null)
				return false;
			CallContext.LogicalSetData(SECURITY_TOKEN_SLOT, token);
			return true;
		}
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class ConnectivityClientException : Exception
	{
		public ConnectivityClientException(string message)
			: base(message)
		{
		}

		public ConnectivityClientException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected ConnectivityClientException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The client services over a container of named system services, each looked up once.
	/// </summary>
	public class CachedConnectivityService : IConnectivityClientService
	{
		readonly ISystemServiceContainer _container;
		INodeManager _nodeManager;
		ISystemProperties _systemProperties;
		IJobSourceManager _jobSourceManager;
		IResourceRepositoryManager _resourceRepositoryManager;
		IJobDataManager _jobDataManager;

		public CachedConnectivityService(ISystemServiceContainer container)
		{
			_container = container;
		}

		public INodeManager NodeManager
		{
			get { return _nodeManager ?? (_nodeManager = (INodeManager)_container.GetService("Node Manager")); }
		}

		public ISystemProperties SystemProperties
		{
			get { return _systemProperties ?? (_systemProperties = (ISystemProperties)_container.GetService("SystemProperties")); }
		}

		public IJobSourceManager JobSourceManager
		{
			get { return _jobSourceManager ?? (_jobSourceManager = (IJobSourceManager)_container.GetService("Job Source Manager")); }
		}

		public IResourceRepositoryManager ResourceRepositoryManager
		{
			get { return _resourceRepositoryManager ?? (_resourceRepositoryManager = (IResourceRepositoryManager)_container.GetService("Resource Repository Manager")); }
		}

		public IJobDataManager JobDataManager
		{
			get { return _jobDataManager ?? (_jobDataManager = (IJobDataManager)_container.GetService("Job Data Manager")); }
		}
	}
}
