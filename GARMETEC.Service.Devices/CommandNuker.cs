using System;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Api;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// Watches a running command: one that shows no sign of life for the timeout is failed, so that
	/// its queue moves on, and a warning is published.
	/// </summary>
	internal class CommandNuker
	{
		private static readonly TimeSpan TIMEOUT = TimeSpan.FromMinutes(5);

		private readonly Command _command;
		private readonly IEventPublisher _publisher;
		private readonly CommandMonitor _monitor;

		public CommandNuker(Command command, IEventPublisher publisher)
		{
			_command = command;
			_publisher = publisher;
			_monitor = new CommandMonitor((ICommandExecute)command.Args, OnTerminated, TIMEOUT);
		}

		private void OnTerminated(ICommandExecute cmd, CommandTermination reason)
		{
			_monitor.Dispose();
			if (reason != CommandTermination.Stuck)
				return;

			CmdMsg msg = new CmdMsg(CmdMsgType.Warning, RemotableResourceManager.Instance, "Error_Command_Stuck", _command.Name, _command.Target.Name);
			_publisher.Publish(new ErrorOrWarningEvent(RemotableResourceManager.Instance, msg, new ICmdMsg[0],
				"DeviceNamed", new object[] { _command.Target.Name }, _command.Target as IPublisher));
			cmd.Fail();
		}
	}
}
