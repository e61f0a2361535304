using System;
using System.Collections.Generic;
using GARMETEC.PlugIns;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices.Connections
{
	/// <summary>
	/// Makes, shares and removes connections by connection URI.
	/// </summary>
	internal interface IConnectionBuilder
	{
		/// <summary>The one connection of the URI; "" gives the empty connection.</summary>
		IConnection Create(string uri);

		/// <summary>The connection of the URI without its "DisabledConnection" wrapper.</summary>
		IConnection Enable(string uri);

		/// <summary>The URI wrapped as "DisabledConnection;uri": a connection that does nothing.</summary>
		IConnection Disable(string uri);

		/// <summary>Closes and disposes the connection of the URI (which raises its Removed event) and forgets it.</summary>
		void Remove(string uri);
	}

	/// <summary>
	/// The connections of the process. A URI "Factory:configuration" is made by the connection
	/// plug-in registered as Factory, constructed with the whole URI; nodes that name the same URI
	/// share its connection.
	/// </summary>
	internal class ConnectionManager : IConnectionBuilder
	{
		private const string DISABLED = "DisabledConnection";
		private static readonly ConnectionManager _instance = new ConnectionManager();

		private readonly Dictionary<string, IConnection> _connections = new Dictionary<string, IConnection>();
		private readonly Dictionary<string, EventHandler<ConnectionCreatedEventArgs>> _registrations =
			new Dictionary<string, EventHandler<ConnectionCreatedEventArgs>>();

		public static ConnectionManager Instance
		{
			get { return _instance; }
		}

		public void RegisterConnection(string uri, EventHandler<ConnectionCreatedEventArgs> createdHandler)
		{
			lock (this)
			{
				EventHandler<ConnectionCreatedEventArgs> handlers;
				_registrations.TryGetValue(uri, out handlers);
				_registrations[uri] = handlers + createdHandler;
			}
		}

		public void UnregisterConnection(string uri)
		{
			lock (this)
				_registrations.Remove(uri);
		}

		IConnection IConnectionBuilder.Create(string uri)
		{
			if (string.IsNullOrEmpty(uri))
				return new InertConnection(string.Empty);
			if (TypeIdParser.ParseToken(uri).FactoryId == DISABLED)
				return new InertConnection(uri);

			IConnection connection;
			EventHandler<ConnectionCreatedEventArgs> created;
			lock (this)
			{
				if (_connections.TryGetValue(uri, out connection))
					return connection;
				try
				{
					connection = TypeProvider.CreateInstance<IConnection>(TypeIdParser.ParseToken(uri).FactoryId, uri);
				}
				catch (Exception e)
				{
					Exception cause = e.InnerException ?? e;
					return new ErrorConnection(uri, cause.Message);
				}
				_connections[uri] = connection;
				_registrations.TryGetValue(uri, out created);
			}
			if (created != null)
				created(this, new ConnectionCreatedEventArgs(connection));
			return connection;
		}

		IConnection IConnectionBuilder.Enable(string uri)
		{
			TypeIdToken token = TypeIdParser.ParseToken(uri);
			return ((IConnectionBuilder)this).Create(token.FactoryId == DISABLED ? token.Configuration : uri);
		}

		IConnection IConnectionBuilder.Disable(string uri)
		{
			return ((IConnectionBuilder)this).Create(DISABLED + TypeIdParser.CHAIN_SEPARATOR + uri);
		}

		void IConnectionBuilder.Remove(string uri)
		{
			IConnection connection;
			lock (this)
			{
				if (!_connections.TryGetValue(uri, out connection))
					return;
				_connections.Remove(uri);
			}
			if (connection.IsOpen)
				connection.Close();
			// A connection plug-in raises Removed when it is disposed.
			IDisposable disposable = connection as IDisposable;
			if (disposable != null)
				disposable.Dispose();
		}
	}

	/// <summary>
	/// The empty and disabled connections: never open, no line to queue commands on.
	/// </summary>
	internal class InertConnection : IConnection
	{
		private readonly string _uri;

		public InertConnection(string uri)
		{
			_uri = uri;
		}

		public string URI { get { return _uri; } }

		public IConnection Root { get { return null; } }

		public bool IsOpen { get { return false; } }

		public void Open()
		{
		}

		public void Close()
		{
		}

		public void Send(byte[] data)
		{
			throw new InvalidOperationException("The connection '" + _uri + "' cannot send.");
		}

		public event EventHandler<BytesReceivedEventArgs> Bytes { add { } remove { } }

		public event EventHandler Opened { add { } remove { } }

		public event EventHandler Removed { add { } remove { } }
	}

	/// <summary>
	/// Stands for a connection that could not be made or that the driver refused.
	/// </summary>
	internal class ErrorConnection : InertConnection
	{
		private readonly string _message;

		public ErrorConnection(string uri, string message)
			: base(uri)
		{
			_message = message;
		}

		public string Message { get { return _message; } }
	}
}
