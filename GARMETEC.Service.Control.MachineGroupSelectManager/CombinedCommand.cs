/*
 * Collects device commands, submits them together, and raises a single Completed event once every
 * command has reported a CommandCompletedEvent or the timeout has elapsed, whichever comes first.
 * The table maps each command to its completion event, null until that event arrives, and its lock
 * guards both the results and the fired flag. Add and the timeout setter must come before Submit,
 * and Submit may be called once. On timeout, commands that have not finished appear as null
 * entries in the array.
 */
using System;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public delegate void CombinedCommandHandler(CommandCompletedEvent[] events);

	public class CombinedCommand
	{
		private System.Collections.IDictionary _commandsToResults = new System.Collections.Hashtable();
		private bool _submitted, _eventFired;
		private System.Threading.Timer _timer;
		private int _timeout = 150000;
		private GARMETEC.Service.Api.IEventManager _eventManager;


		public CombinedCommand(GARMETEC.Service.Api.IEventManager eventManager)
		{
			_eventManager = eventManager;
		}
		public void Add(GARMETEC.Service.Api.Devices.ICommand command)
		{
			if (_submitted)
				throw new System.ApplicationException("CombinedCommand: Called Add after Submit");


			// Adding the same command twice keeps one entry, because the existing key is simply
			// set back to null.
			_commandsToResults[command] = null;
		}
		public void Submit()
		{
			if (_submitted)
				throw new System.ApplicationException("CombinedCommand: You can only Submit once");

			_submitted = true;
			lock (_commandsToResults)
			{
				// The keys are copied first. The lock is reentrant, so a completion raised on this
				// thread during command.Submit would change the table while the loop is still
				// enumerating it.
				foreach (ICommand command in new System.Collections.ArrayList(_commandsToResults.Keys))
				{
					// Subscribing before Submit means a completion raised at once is still caught.
					_eventManager.Subscribe(new EventDelegate(OnCommandCompleted), typeof (CommandCompletedEvent), command);
					command.Submit();
				}
			}
			// An infinite period makes the timer fire only once. The default of 150000 ms is 150
			// seconds, counted from the end of submission.
			_timer = new System.Threading.Timer(new System.Threading.TimerCallback(OnTimer), null, TimeoutMillis, System.Threading.Timeout.Infinite);

		}
		public int TimeoutMillis
		{
			set
			{
				// The timer is created in Submit with this value, so a later change would have no
				// effect.
				if (_submitted)
					throw new System.ApplicationException("CombinedCommand: Called Add after Submit");

				_timeout = value;
			}
			get
			{
				return _timeout;
			}
		}

		public event CombinedCommandHandler Completed;

		private void OnCommandCompleted(IEvent e)
		{
			CommandCompletedEvent ec = e as CommandCompletedEvent;

			if (ec == null)
				return;

			_eventManager.Unsubscribe(new EventDelegate(OnCommandCompleted), typeof(CommandCompletedEvent), ec.Command);
			
			bool allDone;
			lock (_commandsToResults)
			{
				_commandsToResults[ec.Command] = ec;
				allDone = IsCompleted();
			}
			if (allDone)
				FireCompletedEvent();
		}
		private void OnTimer(object o)
		{
			FireCompletedEvent();
			// If every command finished earlier, the timer still fires here, but
			// FireCompletedEvent returns early.
			_timer.Dispose();
			_timer = null;
		}
		private bool IsCompleted()
		{
			foreach (ICommand command in _commandsToResults.Keys)
			{
				if (_commandsToResults[command] == null)
				{
					return false;
				}
			}
			return true;
		}
		private void FireCompletedEvent()
		{
			lock (_commandsToResults)
			{
				// This guard makes the last completion and the timer race safely, so Completed is
				// raised once. With no commands added, nothing triggers the completion path, so
				// Completed fires only at timeout, with an empty array.
				if (_eventFired)
					return;
				_eventFired = true;
				if (Completed != null)
				{
					CommandCompletedEvent[] events = new CommandCompletedEvent[_commandsToResults.Values.Count];
					int index=0;
					foreach (ICommand command in _commandsToResults.Keys)
					{
						events[index++] = (CommandCompletedEvent)_commandsToResults[command];
					}
					Completed(events);
				}
			}
		}
	}
}
