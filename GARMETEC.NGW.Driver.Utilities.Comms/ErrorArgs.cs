using System;

namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Encapsulates the cause an error callback.
	/// </summary>
	public class ErrorArgs : ContextualArgs
	{
		/// <summary>
		/// Set only for UnexpectedPacket. It is null for timeouts and send failures.
		/// </summary>
		public readonly IPacket Packet;
		public readonly ReasonType Reason;
		/// <summary>
		/// The Exception that was encountered.  May be  null.
		/// </summary>
		public readonly Exception Exception;

		/// <summary>
		/// UnableToSend carries the exception when the connection threw, and none when there was no
		/// connection.
		/// </summary>
		public enum ReasonType
		{
			UnexpectedPacket,
			NoPacket,
			UnableToSend
		}

		public ErrorArgs(object ctx, ReasonType reason) : this(ctx, reason, null, null)
		{
		}
		public ErrorArgs(object context, ReasonType reason, IPacket packet) : this(context, reason, packet, null)
		{
		}
		public ErrorArgs(object context, ReasonType reason, IPacket packet, Exception e) : base(context)
		{
			Reason = reason;
			Packet = packet;
			Exception = e;
		}

	}
}
