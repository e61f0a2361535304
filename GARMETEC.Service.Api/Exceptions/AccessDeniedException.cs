using System;
using System.Runtime.Serialization;

namespace GARMETEC.Service.Api.Exceptions
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A log-on was refused, or the user lacks the right an operation asks for.
	/// </summary>
	[Serializable]
	public class AccessDeniedException : Exception
	{
		public AccessDeniedException(string message)
			: base(message)
		{
		}

		protected AccessDeniedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
