/*
 * Success callback; args.Packet is null when Send expected no types.
 */
namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	public delegate void PacketHandler(Processor sender, PacketEventArgs args);
}
