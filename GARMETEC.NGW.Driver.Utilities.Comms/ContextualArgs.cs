namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// The ContextArgs class encapsulates a context object that could be passed to sending
	/// methods so that external code could link events back to modules or senders.
	/// </summary>
	public class ContextualArgs
	{
		/// <summary>
		/// Opaque to this library; handed back to callers so events can be matched to requests.
		/// </summary>
		public readonly object Context;

		public ContextualArgs(object context)
		{
			Context = context;
		}
	}
}
