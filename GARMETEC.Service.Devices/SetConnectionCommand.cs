/*
 * Runs as a queued command that swaps a node's connection. Perform calls
 * Node.InternalSetConnection, publishes a NetworkChangedEvent when asked to, and then raises
 * Complete with OK or Failed.
 */
using System;
using System.Globalization;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// Gives a node another connection, queued behind its pending commands.
	/// </summary>
	internal class SetConnectionCommand : ICommandExecute
	{
		private readonly Node _node;
		private readonly IConnection _connection;
		private readonly bool _publish;
		private readonly IEventPublisher _publisher;

		public SetConnectionCommand(Node node, IConnection connection, bool publish, IEventPublisher publisher)
		{
			_node = node;
			_connection = connection;
			_publish = publish;
			_publisher = publisher;
		}

		public event EventHandler<CommandCompleteEventArgs> Complete;

		public void Perform()
		{
			CmdStatus status = CmdStatus.OK();
			try
			{
				_node.InternalSetConnection(_connection);
				if (_publish)
					_publisher.Publish(new NetworkChangedEvent(RemotableResourceManager.Instance, NodeManager.Instance,
						NetworkChangedEvent.ChangeHint.ConnectionChange, _node));
			}
			catch (Exception)
			{
				// Any exception from the swap or from publishing becomes a Failed status instead
				// of propagating, so Complete is still raised.
				status = CmdStatus.Failed();
			}
			OnComplete(status);
		}

		public void Fail()
		{
			// Skips the swap and only reports Failed, as when CommandNuker finds the command
			// stuck.
			OnComplete(CmdStatus.Failed());
		}

		public string GetName(CultureInfo ci)
		{
			return "SetConnection";
		}

		private void OnComplete(CmdStatus status)
		{
			// The local copy keeps an unsubscribe after the null check from nulling the call.
			EventHandler<CommandCompleteEventArgs> handler = Complete;
			if (handler != null)
				handler(this, new CommandCompleteEventArgs(this, status));
		}
	}
}
