/*
 * Exception recording a received packet type alongside the expected types it failed to match; both
 * are stored as given.
 */
using System;

namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	public class UnexpectedPacketRecievedException : Exception
	{
		public readonly Type RecievedPacketType;
		public readonly Type[] ExpectedPacketTypes;

		public UnexpectedPacketRecievedException(Type recievedType, Type[] expectedTypes)
		{
			RecievedPacketType = recievedType;
			ExpectedPacketTypes = expectedTypes;
		}
	}
}
