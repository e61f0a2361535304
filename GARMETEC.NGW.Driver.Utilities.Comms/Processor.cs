using System;
using System.Timers;
using GARMETEC.Service.Devices.Interfaces;
namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Runs one request at a time. A send claims the in-progress flag, and a matching reply, an
	/// unexpected reply, a timeout, a send failure or Reset releases it.
	/// </summary>
	public class Processor : IProcessor
	{
		public event PacketHandler OutOfBandPacket;
		private Timer _timer = new Timer();
		private IConnection _connection;
		private IPacketReader _packetReader;
		private IFirePacketEvents _firePacketEvents;
		private Type[] _expectedTypes = new Type[0];
		private object _context = null;
		private bool _packetInProgress;
		private PacketHandler _packetReceived;
		private ErrorHandler _error;

		public Processor(IFirePacketEvents firePacketEvents, IPacketReader reader)
		{
			_firePacketEvents = firePacketEvents;
			// One-shot, so each request gets a single timeout.
			_timer.AutoReset = false;
			_timer.Elapsed += new ElapsedEventHandler(OnTimeout);
			_packetReader = reader;
			_packetReader.PacketReceived += new PacketReceivedHandler(OnPacketReceived);
		}
		/// <summary>
		/// Sends a packet to the connected device and awaits a response give the set of expected packet responses.  Potential to fire 2 callbacks.
		/// </summary>
		/// <param name="packet">The packet to be sent</param>
		/// <param name="expectedTypes">The potential packet responses.</param>
		/// <param name="onComplete">Called when a specified packet response is received before the execution timeout.</param>
		/// <param name="onError">Called when anything other than a potential packet response or no packet is received before the execution timeout.</param>
		/// <param name="timeoutMs">The execution timeout.</param>
		/// <param name="context">The context in which the request was called.</param>
		public void Send(IPacket packet, Type[] expectedTypes, PacketHandler onComplete, ErrorHandler onError, int timeoutMs, object context)
		{
			// With no connection this reports UnableToSend at once and never claims the
			// in-progress flag.
			if (_connection == null)
			{
				onError(this, new ErrorArgs(context, ErrorArgs.ReasonType.UnableToSend));
				return;
			}

			// Only one request may be outstanding. A Send made while one is pending returns
			// without sending and calls neither callback.
			lock (this)
			{
				if (_packetInProgress)
				{
					return;
				}
				_packetInProgress = true;
			}

			_expectedTypes = expectedTypes;
			_packetReceived = onComplete;
			_error = onError;
			_timer.Interval = timeoutMs;
			_context = context;
			// On failure SendPacket clears the flag and calls onError itself, so the timer is
			// never started.
			if (SendPacket(packet, onError, context))
			{
				_timer.Start();
				OnPacketSent(packet);
				// An empty expected list completes at once, so onComplete gets a null Packet.
				if (expectedTypes.Length == 0)
				{
					OnValidPacketReceived(null);
				}
			}
		}

		/// <summary>
		/// Convenience method for sending a single expected packet and awaiting a response.  Potential to fire 2 callbacks.
		/// </summary>
		/// <param name="packet">The packet to be sent</param>
		/// <param name="type">The expected packet response.</param>
		/// <param name="onComplete">Called when the specified packet response is received before the execution timeout.</param>
		/// <param name="onError">Called when anything other than the packet response or no packet is received before the execution timeout.</param>
		/// <param name="timeoutMs">The execution timeout.</param>
		/// <param name="context">The context in which the request was called.</param>
		public void Send(IPacket packet, Type type, PacketHandler onComplete, ErrorHandler onError, int timeoutMs, object context)
		{
			Type[] expectedTypes = { type };
			Send(packet, expectedTypes, onComplete, onError, timeoutMs, context);
		}
		/// <summary>
		/// Used to send a packet with no response.
		/// </summary>
		/// <param name="packet">The packet to be sent.</param>
		public void SendNoResponse(IPacket packet)
		{
			// Does nothing when the connection is missing or closed, and leaves the pending
			// request and timer alone.
			if (_connection == null || !_connection.IsOpen)
			{
				return;
			}
			try
			{
				Connection.Send(packet.ToBytes());
				_firePacketEvents.FirePacketSent(packet.DebugOutput);
			}
			catch
			{
				// Errors are not reported here, as this may be written from an abort handler
			}
		}
		/// <summary>
		/// Called to reset the processor.  This will cancel any current processing and restart.
		/// </summary>
		public void Reset()
		{
			lock (this)
			{
				ResetProcessor(true);
			}
		}
		public IConnection Connection 
		{ 
			get
			{ 
				return _connection;
			}
			set
			{
				// Detach from the old connection so its bytes no longer reach the reader.
				if (_connection != null)
				{
					_connection.Bytes -= new EventHandler<BytesReceivedEventArgs>(OnBytesReceived);
				}
				_connection = value; 
				if (_connection != null)
				{
					_connection.Bytes += new EventHandler<BytesReceivedEventArgs>(OnBytesReceived);
				}
			}
		}

		private bool SendPacket(IPacket packet, ErrorHandler onError, object context)
		{
			byte[] bytes = packet.ToBytes();
			try
			{
				_connection.Send(bytes);
				return true;
			}
			catch (Exception e)
			{
				lock (this)
				{
					_packetInProgress = false;
				}
				onError(this, new ErrorArgs(context, ErrorArgs.ReasonType.UnableToSend, null, e));
				return false;
			}
		}

		/// <summary>
		/// Successful replies pass false, keeping buffered bytes of any following packet. Errors
		/// and timeouts discard the partial data.
		/// </summary>
		private void ResetProcessor(bool clearBuffer) 
		{
			_timer.Stop();
			_packetInProgress = false;
			if (clearBuffer)
			{
				_packetReader.Reset();
			}
		}

		/// <summary>
		/// Exact type match only; a subclass of an expected type is not accepted.
		/// </summary>
		private bool ValidatePacket(IPacket packet)
		{
			Type type = packet.GetType();
			foreach (Type expectedType in _expectedTypes)
			{
				if (expectedType == type)
				{
					return true;
				}
			}
			return false;
		}

		private void OnPacketSent(IPacket packet)
		{
			if (_firePacketEvents != null)
			{
				_firePacketEvents.FirePacketSent(packet.DebugOutput);
			}
		}
		private void OnPacketReceived(IPacket packet)
		{
			if (_firePacketEvents != null)
			{
				_firePacketEvents.FirePacketReceived(packet.DebugOutput);
			}
            // Expected types are checked before OutOfBand, so a packet that is both counts as the
            // reply.
            if (ValidatePacket(packet)) 
			{
				OnValidPacketReceived(packet);
				return;
			}
			// Out-of-band packets leave the pending request and its timer running.
			if (packet.OutOfBand)
			{
				if (OutOfBandPacket != null)
				{
					OutOfBandPacket(this, new PacketEventArgs(packet));
				}
                return;
            }
			ErrorHandler error = null;
			lock (this)
			{
				error = _error;
				ResetProcessor(true);
			}
			if (error != null)
			{
				error(this, new ErrorArgs(_context, ErrorArgs.ReasonType.UnexpectedPacket, packet));
			}
		}
		private void OnValidPacketReceived(IPacket packet)
		{
			// The callback is copied under the lock and invoked outside it, so caller code never
			// runs while the lock is held.
			PacketHandler callback;
			lock (this)
			{
				ResetProcessor(false);
				callback = _packetReceived;
			}
		if (callback != null)
			{
				callback(this, new PacketEventArgs(packet, _context));
			}
		}
		private void OnBytesReceived(object sender, BytesReceivedEventArgs args)
		{
			if (_packetReader != null)
			{
				_packetReader.OnByte(args.ReceivedData);
			}
		}

		/// <summary>
		/// Raised on a thread-pool thread, so it can race a reply arriving at the same moment.
		/// </summary>
		private void OnTimeout(Object sender, ElapsedEventArgs args)
		{
			ErrorHandler error = null;
			lock (this)
			{
				// The request already ended through a reply or Reset, so this timeout is ignored.
				if (!_packetInProgress)
				{
					return;
				}
				ResetProcessor(true);
				error = _error;
				// Dropping the handlers means a reply arriving after the timeout calls neither
				// callback.
				_packetReceived = null;
				_error = null;
			}
			if (error != null)
			{
				error(this, new ErrorArgs(_context, ErrorArgs.ReasonType.NoPacket));
			}
		}


	}
}
