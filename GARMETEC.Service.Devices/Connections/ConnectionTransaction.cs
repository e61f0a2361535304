/*
 * Queues connection changes and runs them one at a time when committed. The changes are disabling
 * nodes, enabling a node, setting a node's connection URI and setting connection info. Each
 * operation is started with a callback that starts the next one, so operations run in queue order
 * even when they finish asynchronously. The completion handler, if one was given, fires after the
 * last operation finishes.
 */
using System;
using GARMETEC.Service.Api.Devices;
using System.Collections.Generic;

namespace GARMETEC.Service.Devices.Connections
{
	internal class ConnectionTransaction : MarshalByRefObject, IConnectionTransaction
	{
		private int _pos = 0;
		private EventHandler _complete;
		private IList<IConnectionOperation> _operations = new List<IConnectionOperation>();

		public ConnectionTransaction()
		{
		}

		internal ConnectionTransaction(EventHandler complete)
		{
			_complete = complete;
		}

		#region IConnectionTransaction Members

		public void Disable(INode[] nodes)
		{
			_operations.Add(new EnableDisableOperation(nodes, false));
		}

		public void Enable(INode node)
		{
			_operations.Add(new EnableDisableOperation(new INode[] { node }, true));
		}

		public void SetConnection(INode node, string connectionURI)
		{
			_operations.Add(new SetConnectionOperation(node, connectionURI));
		}

		public void SetInfo(ConnectionInfo[] infos)
		{
			_operations.Add(new SetInfoOperation(infos));
		}

		public void Commit()
		{
			// Committing an empty queue throws rather than firing completion straight away.
			if (_operations.Count == 0)
				throw new InvalidOperationException("No operations queued");
			PerformNextOperation();
		}

		private void PerformNextOperation()
		{
			if (_pos >= _operations.Count)
			{
				if (_complete != null)
				{
					_complete(this, EventArgs.Empty);
				}
				return;
			}

			// _pos advances before Perform is called, so a callback raised synchronously inside
			// Perform already moves on to the next operation.
			_operations[_pos++].Perform(new EventHandler(op_Completed));
		}

		private void op_Completed(object sender, EventArgs args)
		{
			PerformNextOperation();
		}

		#endregion
	}
}
