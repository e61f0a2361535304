using System;

namespace GARMETEC.Service.Devices.Interfaces
{
	//-------------------------------------------------------------------------
	public class BytesReceivedEventArgs : EventArgs
	{
		readonly byte[] _receivedData;

		public BytesReceivedEventArgs(byte[] receivedData)
		{
			_receivedData = receivedData;
		}

		public byte[] ReceivedData
		{
			get { return _receivedData; }
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A connection to a device, made by a connection plug-in from a connection URI.
	/// Connections that share a line (Root) share one command queue.
	/// </summary>
	public interface IConnection
	{
		string URI { get; }

		IConnection Root { get; }

		bool IsOpen { get; }

		void Open();

		void Close();

		void Send(byte[] data);

		event EventHandler<BytesReceivedEventArgs> Bytes;

		event EventHandler Opened;

		/// <summary>Raised when the connection is taken away (its URI removed).</summary>
		event EventHandler Removed;
	}

	//-------------------------------------------------------------------------
	public class ConnectionCreatedEventArgs : EventArgs
	{
		readonly IConnection _connection;

		public ConnectionCreatedEventArgs(IConnection connection)
		{
			_connection = connection;
		}

		public IConnection Connection { get { return _connection; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Lets a driver hear of a connection being created for a URI.
	/// </summary>
	public interface IConnectionRegistration
	{
		void RegisterConnection(string uri, EventHandler<ConnectionCreatedEventArgs> createdHandler);

		void UnregisterConnection(string uri);
	}
}
