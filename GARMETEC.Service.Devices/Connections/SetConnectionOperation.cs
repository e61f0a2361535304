using System;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Devices.Connections
{
	/// <summary>
	/// Gives one node another connection URI.
	/// </summary>
	internal class SetConnectionOperation : IConnectionOperation
	{
		private readonly INode _node;
		private readonly string _connectionURI;

		internal SetConnectionOperation(INode node, string connectionURI)
		{
			if (!(node is Node))
				throw new ArgumentOutOfRangeException("node");
			_node = node;
			_connectionURI = connectionURI;
		}

		public void Perform(EventHandler complete)
		{
			Node node = (Node)_node;
			// The node does nothing, and calls nobody back, when the URI is already its own.
			if (node.ConnectionURI == _connectionURI)
			{
				if (complete != null)
					complete(this, EventArgs.Empty);
				return;
			}
			node.SetConnection(_connectionURI, complete);
		}
	}

	/// <summary>
	/// Gives several nodes their connection URIs; complete once all of them are done.
	/// </summary>
	internal class SetInfoOperation : IConnectionOperation
	{
		private readonly ConnectionInfo[] _infos;
		private EventHandler _completed;
		private int _completedCount;

		internal SetInfoOperation(ConnectionInfo[] infos)
		{
			if (infos == null)
				throw new ArgumentNullException("infos");
			_infos = infos;
		}

		public void Perform(EventHandler complete)
		{
			if (_infos.Length == 0)
			{
				if (complete != null)
					complete(this, EventArgs.Empty);
				return;
			}

			_completed = complete;
			foreach (ConnectionInfo info in _infos)
				new SetConnectionOperation(info.Node, info.ConnectionURI).Perform(new EventHandler(info_Complete));
		}

		private void info_Complete(object sender, EventArgs args)
		{
			if (System.Threading.Interlocked.Increment(ref _completedCount) == _infos.Length && _completed != null)
				_completed(this, EventArgs.Empty);
		}
	}
}
