// Stand-in for the product's TCP connection plug-in (not in this fragment): the connection that
// ConnectionManager (GARMETEC.Service.Devices) creates for a connection URI "Tcp:<host>:<port>". Open connects in the
// background and keeps reconnecting while the line is down; each (re)connection raises Opened.
// A line of its own, so Root is the connection itself; disposing it raises Removed.
using System;
using System.Net.Sockets;
using System.Threading;
using GARMETEC.PlugIns;
using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Devices.Interfaces;

[assembly: PlugIn("Tcp", typeof(StandInPrinter.TcpConnection))]

namespace StandInPrinter
{
	public class TcpConnection : IConnection, IDisposable
	{
		const int RETRY_MILLIS = 1000;

		readonly string _uri;
		readonly string _host;
		readonly int _port;
		readonly ManualResetEvent _closed = new ManualResetEvent(true);
		Thread _thread;
		TcpClient _client;
		bool _connected;

		public TcpConnection(string uri)
		{
			_uri = uri;
			string address = TypeIdParser.ParseToken(uri).Configuration;
			int colon = address.LastIndexOf(':');
			if (colon < 0)
				throw new FormatException("A TCP connection URI reads Tcp:<host>:<port>, not '" + uri + "'.");
			_host = address.Substring(0, colon);
			_port = int.Parse(address.Substring(colon + 1));
		}

		public string URI
		{
			get { return _uri; }
		}

		public IConnection Root
		{
			get { return this; }
		}

		public bool IsOpen
		{
			get { lock (this) return _connected; }
		}

		public event EventHandler<BytesReceivedEventArgs> Bytes;

		public event EventHandler Opened;

		public event EventHandler Removed;

		public void Open()
		{
			lock (this)
			{
				if (_thread != null)
					return;
				_closed.Reset();
				_thread = new Thread(Run) { IsBackground = true, Name = "Connection " + _uri };
				_thread.Start();
			}
		}

		public void Close()
		{
			Thread thread;
			lock (this)
			{
				thread = _thread;
				_thread = null;
				_closed.Set();
				if (_client != null)
					_client.Close(); // also ends a connect in progress
			}
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
		}

		public void Send(byte[] data)
		{
			TcpClient client;
			lock (this)
				client = _connected ? _client : null;
			if (client == null)
				throw new InvalidOperationException("The connection " + _uri + " is not open.");
			client.GetStream().Write(data, 0, data.Length);
		}

		public void Dispose()
		{
			Close();
			EventHandler removed = Removed;
			if (removed != null)
				removed(this, EventArgs.Empty);
		}

		void Run()
		{
			while (!_closed.WaitOne(0))
			{
				TcpClient client = new TcpClient();
				lock (this)
				{
					if (_closed.WaitOne(0))
						return;
					_client = client;
				}
				try
				{
					client.Connect(_host, _port);
				}
				catch (Exception)
				{
					client.Close();
					_closed.WaitOne(RETRY_MILLIS);
					continue;
				}
				lock (this)
				{
					if (_closed.WaitOne(0))
					{
						client.Close();
						return;
					}
					_connected = true;
				}
				EventHandler opened = Opened;
				if (opened != null)
					opened(this, EventArgs.Empty);
				Read(client);
				lock (this)
					_connected = false;
				client.Close();
			}
		}

		void Read(TcpClient client)
		{
			byte[] buffer = new byte[1024];
			try
			{
				int count;
				while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
				{
					byte[] received = new byte[count];
					Array.Copy(buffer, received, count);
					EventHandler<BytesReceivedEventArgs> bytes = Bytes;
					if (bytes != null)
						bytes(this, new BytesReceivedEventArgs(received));
				}
			}
			catch (Exception)
			{
				// closed here or by the device
			}
		}
	}
}
