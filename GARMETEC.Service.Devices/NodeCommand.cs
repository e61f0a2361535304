using GARMETEC.NGC.StockVerbsCommands;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// This class for UI commands that go through the standard pipeline.
	/// This particular command wraps the command that came in, as the NodeManager
	/// queue is only expecting INode objects
	/// </summary>
	internal abstract class NodeCommand : CommandBase
	{
		protected NodeCommand(string name)
			: base (name)
		{
		}

		/// <summary>
		/// Null when Target is not a Node.
		/// </summary>
		public virtual Node Node
		{
			get { return Target as Node; }
		}
	}
}
