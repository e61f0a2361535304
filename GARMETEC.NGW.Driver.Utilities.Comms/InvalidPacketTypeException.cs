using System;

namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Thrown when a packet encounters an unknown packet type.
	/// </summary>
	public class InvalidPacketTypeException : Exception
	{
		/// <summary>
		/// A single character, so a type code must fit in one char.
		/// </summary>
		public readonly char PacketType;
		public InvalidPacketTypeException(char packetType)
		{
			PacketType = packetType;
		}
	}
}
