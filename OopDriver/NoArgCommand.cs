/*
 * Commands that run through a supplied handler and report back by events. Perform hands the
 * command to its handler. Later, the handler, or CallbackCreator through IOperationCompletion,
 * calls SignalComplete, SignalProgress or Fail, which raise Complete and Progress.
 * DownloadJobsCommandArgs adds an array of jobs to the same flow.
 */
using System;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Api;
using System.Globalization;

namespace OopDriver
{
	public class NoArgCommand : MarshalByRefObject, ICommandProgress, ICommandExecute, IPublisher, IOperationCompletion
	{
		#region ICommandProgress Members
		public event EventHandler<CommandCompleteEventArgs> Complete;

		public event EventHandler<CommandProgressEventArgs> Progress;
		#endregion
		private CommandHandler _handler;

		public NoArgCommand(CommandHandler handler)
		{
			_handler = handler;
		}
		public void Perform()
		{
			// Runs the handler synchronously on the caller's thread; the result arrives later
			// through the events, not from this call.
			_handler(this);
		}

		public void Fail()
		{
			CommandCompleteEventArgs ccea = new CommandCompleteEventArgs(this, CmdStatus.Failed());
			OnComplete( ccea );
		}

		protected virtual void OnComplete(CommandCompleteEventArgs ccea)
		{
			if (Complete!=null)
			{
				// With no subscribers, the completion is dropped rather than queued.
				Complete( this, ccea );
			}
		}

		protected virtual void OnProgress(CommandProgressEventArgs cpea)
		{
			if (Progress!=null)
			{
				Progress( this, cpea );
			}
		}

		public void SignalComplete(CmdStatus status, object result)
		{
			CommandCompleteEventArgs ccea = new CommandCompleteEventArgs(this, status, result);
			OnComplete(ccea);
		}

		public void SignalProgress(int percentage, string message)
		{
			LocalisedMessage msg = new LocalisedMessage(message);
			CommandProgressEventArgs cpea = new CommandProgressEventArgs(this, percentage, msg);
			OnProgress(cpea);
		}

		#region ICommandExecute Members

		public string GetName(CultureInfo ci)
		{
			// Ignores the culture: for example, a DownloadJobsCommandArgs is named
			// "DownloadJobsCommandArgs".
			return this.GetType().Name;
		}

		#endregion
	}

	public class DownloadJobsCommandArgs : NoArgCommand, GARMETEC.Service.Api.Devices.Commands.IMultipleDownloadJobCommand
	{
		private GARMETEC.Service.Api.Data.IMachineSpecificJob[] _jobs;

		public DownloadJobsCommandArgs(CommandHandler handler)
			: base(handler)
		{

		}
		#region IMultipleDownloadJobCommand Members

		public GARMETEC.Service.Api.Data.IMachineSpecificJob[] Jobs
		{
			get { return _jobs;}
			set { _jobs = value; }
		}

		#endregion
	}
}
