/*
 * Enables or disables a fixed set of nodes and notifies one handler after all of them finish.
 * Perform sends the request to every node, and node_Complete counts the callbacks until the count
 * matches the node count; an empty set notifies at once.
 */
using System;

namespace GARMETEC.Service.Devices.Connections
{
	/// <summary>
	/// Summary description for EnableDisableOperation.
	/// </summary>
	internal class EnableDisableOperation : IConnectionOperation
	{
		private Api.Devices.INode[] _nodes;
		private bool _enable;
		private EventHandler _completed;
		private int _completedCount;

		internal EnableDisableOperation(Api.Devices.INode[] nodes, bool enable)
		{
			if (nodes == null)
				throw new ArgumentNullException("nodes");

			// Every element must be a Node, because Perform calls SetEnabledState through that
			// type.
			foreach (Api.Devices.INode node in nodes)
				if (!(node is Node))
					throw new ArgumentOutOfRangeException("nodes");

			_nodes = nodes;
			_enable = enable;
		}

		public void Perform(EventHandler complete)
		{
			if (_nodes.Length == 0) // no try/finally needed and insures that someone gets notified
			{
				if (complete != null)
					complete(this, EventArgs.Empty);

				return;
			}

			_completed = complete;
			foreach (Api.Devices.INode n in _nodes)
			{
				Node node = n as Node;
				node.SetEnabledState(_enable, new EventHandler(node_Complete));
			}
		}

		private void node_Complete(object sender, EventArgs args)
		{
			// With three nodes, the third callback brings the count to three and fires the
			// handler.
			_completedCount++;
			// when all nodes complete, the operation is complete
			if (_completedCount == _nodes.Length && _completed != null)
				_completed(this, EventArgs.Empty);
		}
	}
}
