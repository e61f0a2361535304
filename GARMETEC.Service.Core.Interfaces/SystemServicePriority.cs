/*
 * Priority constants and helpers where a smaller number means a higher priority, so Highest is
 * int.MinValue and Lowest is int.MaxValue.
 */
using System;

namespace GARMETEC.Service.Core.Interfaces
{
	public sealed class SystemServicePriority
	{
		public const int Lowest  = int.MaxValue;
		public const int Low     = 100000;
		public const int Normal  = 0;
		public const int High    = - 100000;
		public const int Highest = int.MinValue;

		private SystemServicePriority ()
		{
		}

		public static int GetHigher( int priority )
		{
			// Guards against overflow: GetHigher(Highest) would wrap to int.MaxValue; otherwise,
			// for example, GetHigher(0) returns -1.
			if ( priority == Highest )
				throw new ArgumentOutOfRangeException( "priority" );

			return priority - 1;
		}

		public static int GetLower( int priority )
		{
			if ( priority == Lowest )
				throw new ArgumentOutOfRangeException( "priority" );

			return priority + 1;
		}
	}
}
