namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Factory for creating IPackets from in-bound data.
	/// </summary>
	public interface IPacketFactory
	{
		/// <summary>
		/// Gets one packet's bytes without the delimiter, possibly empty. The reader throws if this
		/// returns null.
		/// </summary>
		IPacket Create(byte[] data);
	}
}
