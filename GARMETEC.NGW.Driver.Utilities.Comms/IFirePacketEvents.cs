/*
 * Receives each sent or received packet's DebugOutput text from Processor.
 */
namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	public interface IFirePacketEvents
	{
		void FirePacketSent(string data);
		void FirePacketReceived(string data);
	}
}
