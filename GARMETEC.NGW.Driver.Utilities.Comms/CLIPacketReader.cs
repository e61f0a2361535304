using System;
using System.Collections;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Splits the byte stream at a delimiter. Bytes after the last delimiter stay buffered until
	/// more data arrives.
	/// </summary>
	public class CLIPacketReader : IPacketReader
	{
		private PacketReceivedHandler _packetListeners;
		private IPacketFactory _packetFactory;
		private byte[] _delimiter;
		private ArrayList _recievedBytes = new ArrayList();
		
		public CLIPacketReader(IPacketFactory factory)
		{
			_packetFactory = factory;
			_delimiter = new byte[]{13}; // CR
		}
		/// <summary>
		/// Initializes the packet writing with a custom delimiter (defaults to CR);
		/// </summary>
		/// <param name="factory">The packet factory used to create packets.</param>
		/// <param name="delimiter">The delimiter to use to determine to where to split packets in the buffer.</param>
		public CLIPacketReader(IPacketFactory factory, byte[] delimiter)
		{
			_packetFactory = factory;
			_delimiter = delimiter;
		}
		/// <summary>
		/// Called when data has been recieved.
		/// </summary>
		/// <param name="bytes">The bytes recieved</param>
		public void OnByte(byte[] bytes)
		{
			_recievedBytes.AddRange(bytes);
			// Too few bytes to hold a whole delimiter.
			if (_recievedBytes.Count < _delimiter.Length)
			{
				return;
			}
			// Last start index where a whole delimiter fits. With 10 bytes and a 2-byte delimiter
			// it is 8.
			int end = _recievedBytes.Count - _delimiter.Length;
			for (int i=0;i<=end;++i)
			{
				if (FoundDelimiter(i))
				{
					// Packet data excludes the delimiter. A delimiter at index 0 yields an empty
					// array for the factory.
					byte[] packetData = (byte[])_recievedBytes.GetRange(0, i).ToArray(typeof(byte));
					// Removes the data and the delimiter, for example 3 bytes for "AB" plus CR.
					_recievedBytes.RemoveRange(0, i + _delimiter.Length);
					// The loop's increment brings the scan back to index 0.
					i = -1;
					// The buffer shrank, so the scan bound must be recomputed.
					end = _recievedBytes.Count - _delimiter.Length;
					// The bytes are already removed, so if the factory returns null they are lost
					// when the exception is thrown.
					CreatePacket(packetData);
				}
			}
		}
		private void CreatePacket(byte[] packetData)
		{
			IPacket packet = _packetFactory.Create(packetData);
			if (packet == null)
			{
				// This propagates out of OnByte, and later packets in the same chunk are not
				// processed in this call.
				throw new ArgumentNullException("packet", "The packet returned from the PacketFactory is null");
			}
			if (_packetListeners != null)
			{
				_packetListeners(packet);
			}
		}

		/// <summary>
		/// The caller keeps location plus the delimiter length within the buffer.
		/// </summary>
		private bool FoundDelimiter(int location)
		{
			for (int index = 0; index < _delimiter.Length; ++index)
			{
				if ((byte)_recievedBytes[location + index] != _delimiter[index])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Called when the packet reader should reset its state.  This occurs if an error has been detected.
		/// </summary>
		public void Reset()
		{
			_recievedBytes.Clear();
		}

		/// <summary>
		/// Subscribe to this event to be notified upon reception of a packet.
		/// </summary>
		public event PacketReceivedHandler PacketReceived 
		{
			add
			{
				_packetListeners = (PacketReceivedHandler)Delegate.Combine(_packetListeners, value);
			}
			remove
			{
				_packetListeners = (PacketReceivedHandler)Delegate.Remove(_packetListeners, value);
			}
		}



	}
}
