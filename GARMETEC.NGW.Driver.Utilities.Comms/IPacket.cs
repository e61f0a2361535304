/*
 * Processor sends ToBytes output, logs DebugOutput and raises OutOfBandPacket for unexpected
 * OutOfBand packets.
 */
namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	public interface IPacket
	{
		string DebugOutput { get; }
		byte[] ToBytes();
		bool OutOfBand { get; }
	}
}
