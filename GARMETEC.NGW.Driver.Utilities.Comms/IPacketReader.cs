using System;
namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// IPacketReaders are responsible for creating and handling IPacket objects.
	/// </summary>
	public interface IPacketReader
	{
		/// <summary>
		/// Called for the reception of bytes.
		/// </summary>
		/// <param name="bytes"></param>
		void OnByte(byte[] bytes);
		/// <summary>
		/// Called to reset the reader to its initial state.  Used when an error occurs.
		/// </summary>
		void Reset();
		/// <summary>
		/// Processor subscribes once in its constructor and never detaches. From this event it
		/// decides between reply, out-of-band and unexpected.
		/// </summary>
		event PacketReceivedHandler PacketReceived;
	}

	/// <summary>
	/// Delegate called when a new packet has been read.
	/// </summary>
	/// <param name="packet"></param>
	public delegate void PacketReceivedHandler(IPacket packet);

}
