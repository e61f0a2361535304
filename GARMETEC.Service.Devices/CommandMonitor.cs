using System;
using System.Diagnostics;
using System.Threading;
using log4net;
using GARMETEC.GenUtils;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// This class monitors a command and reports when it needs intervention,
	/// either because it took too long, or because it is finished.
	///
	/// It does not insert off of the message pipeline - but sits between the
	/// node and any asynchronous operations.
	/// </summary>
	internal class CommandMonitor : Disposable
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(CommandMonitor));

		/// <summary>
		/// Checks run every second, so a stall is reported up to a second after the timeout has
		/// passed.
		/// </summary>
		private const int CHECKFREQUENCYMILLIS = 1000; // every second

		private const string LOGFORMAT = "FILTER:COMMANDMONITOR DETAIL:{0} ";

		private bool _completed;
		private CommandMonitorHandler _handler;
		private DateTime _lastSignOfLife;
		private ICommandExecute _command;
		private readonly Timer _timer;
		private readonly TimeSpan _timeout;

		public CommandMonitor(ICommandExecute cmd, CommandMonitorHandler handler, TimeSpan timeout)
		{
			if (handler == null)
				throw new ArgumentNullException("handler");

			// The timeout counts from construction until the first progress event, then from the
			// latest one. With a 30 s timeout and progress at 20 s, Stuck fires at about 50 s.
			_lastSignOfLife = DateTime.Now;
			_handler = handler;
			_timeout = timeout;
			_command = cmd;
			_command.Complete += OnCommandCompleted;

			ICommandProgress progress = _command as ICommandProgress;
			if (progress != null)
				progress.Progress += OnCommandProgress;

			_timer = new Timer(OnTimer, null, CHECKFREQUENCYMILLIS, CHECKFREQUENCYMILLIS);
		}

		private void OnCommandCompleted(object sender, CommandCompleteEventArgs args)
		{
			bool fire = false;
			// Completion and the stall check share this lock and flag, so the handler fires
			// exactly once, whichever comes first.
			lock (this)
			{
				if (!_completed)
				{
					fire = true;
					Cleanup();
					_completed = true;
				}
			}

			// The handler is called outside the lock, so it can take time or call back without
			// blocking the timer.
			if (fire)
				FireCompleted(CommandTermination.CompletedNormally);
		}

		private void OnCommandProgress(object sender, CommandProgressEventArgs args)
		{
			lock (this)
			{
				_lastSignOfLife = DateTime.Now;
			}
		}

		private void OnTimer(object state)
		{
			bool fire = false;
			lock (this)
			{
				if (_log.IsDebugEnabled)
					 _log.Debug(String.Format(LOGFORMAT, "OnTimer"));
				if (_completed)
					return;

				TimeSpan diff = DateTime.Now - _lastSignOfLife;
				if (diff >= CommandTimeout)
				{
					fire = true;
					Cleanup();
					_completed = true;
				}
			}

			if (fire)
				FireCompleted(CommandTermination.Stuck);
		}

		#region Properties

		private TimeSpan CommandTimeout
		{
			get { return _timeout; }
		}

		private void Cleanup()
		{
			_timer.Dispose();
			_command.Complete -= OnCommandCompleted;
			
			ICommandProgress progress = _command as ICommandProgress;
			if (progress != null)
				progress.Progress -= OnCommandProgress;
		}
		#endregion

		#region Event Methods

		protected void FireCompleted(CommandTermination reason)
		{
			if (_handler != null)
			{
				// The handler and command are cleared after the call, so a second call does
				// nothing.
				_handler(_command, reason);
				
				// force it to be null to avoid exceptions
				_handler = null;
				_command = null;
			}
		}
		#endregion

		#region Disposable Methods

		protected override void Dispose(bool disposing)
		{
			// A monitor disposed before its command finishes or stalls unhooks its event handlers
			// here and reports nothing more; otherwise Cleanup has already unhooked them.
			if (disposing)
				lock (this)
				{
					if (!_completed)
						Cleanup();
					_completed = true;
					_timer.Dispose();
				}
		}
		#endregion
	}
}
