namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Event args for the reception of valid packets.
	/// </summary>
	public class PacketEventArgs : ContextualArgs
	{
		public readonly IPacket Packet;

		public PacketEventArgs(IPacket packet, object context) : base(context)
		{
			Packet = packet;
		}
		/// <summary>
		/// Used for out-of-band packets, which belong to no request, so Context is null.
		/// </summary>
		public PacketEventArgs(IPacket packet) : base(null)
		{
			Packet = packet;
		}
	}
}
