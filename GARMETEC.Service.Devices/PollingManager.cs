/*
 * Drives device polling on one self-rescheduling timer. Each tick asks the current strategy for
 * the next target, polls its node, then re-arms a one-shot timer for the strategy's wait time. All
 * state is static and guarded by locking on the PollingManager type. Start builds per-queue lists
 * of pollable nodes, hands them to the strategy and subscribes to network changes so the lists are
 * rebuilt. Stop requests a stop and blocks until the polling loop acknowledges it. A strategy must
 * be set before Start.
 */
using System;
using System.Collections;
using System.Threading;
using log4net;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	internal class PollingManager
	{
		private static string LOGFORMAT = "FILTER:POLLINGMANAGER , additional info: {0}"; 
		private static readonly ILog _log = LogManager.GetLogger(typeof(PollingManager));

		/// <summary>
		/// Stopping is a request seen by the next Wait, which moves to Stopped and releases whoever
		/// is blocked in Stop.
		/// </summary>
		enum PollingState
		{
			Stopped,
			Polling,
			Stopping
		}

		static IPollingStrategy _pollingStrategy;

		static PollingState _state = PollingState.Stopped;

		static Timer _timer;
		/// <summary>
		/// Reset by Stop before it waits, and set by Wait when the stop completes.
		/// </summary>
		static ManualResetEvent _stoppedEvent = new ManualResetEvent(false);
		static INodeManager _manager;
		static IEventManager _eventManager;

		public static void Start(INodeManager manager, IEventManager eventManager)
		{
			lock (typeof (PollingManager))
			{
				if ( _log.IsDebugEnabled )
					_log.Info(string.Format(LOGFORMAT, "Start polling"));

				if (_pollingStrategy == null)
					throw new InvalidOperationException("Told to start polling before given a strategy");

				_manager = manager;
				_eventManager = eventManager;
				if (_eventManager != null)
				{
					_eventManager.Subscribe(new EventDelegate(OnNetworkChanged), typeof(NetworkChangedEvent));
				}
				Strategy.Reset(CommandTargetsOnQueue);
				// When already polling, Start only refreshes the queues. Otherwise the first poll
				// runs on the caller's thread while the type lock is held, re-entering it as the
				// same thread, and later polls run on the timer thread.
				if (IsPolling == false)
				{
					_state = PollingState.Polling;
					Poll(null);
				}
			}
		}

		public static void Stop()
		{
			bool waitForThread = false;

			if ( _log.IsDebugEnabled )
				_log.Info(string.Format(LOGFORMAT, "Stop polling"));

			lock (typeof (PollingManager))
			{
				if (_eventManager != null)
				{
					_eventManager.Unsubscribe(new EventDelegate(OnNetworkChanged), typeof(NetworkChangedEvent));
				}
				if (_state != PollingState.Stopped)
				{
					waitForThread = true;
					_state = PollingState.Stopping;
					_stoppedEvent.Reset();
				}
			}

			// The wait happens outside the lock so the polling thread can take the lock in Wait
			// and signal the event.
			if (waitForThread)
				_stoppedEvent.WaitOne();
		}

		public static bool IsPolling
		{
			get 
			{
				lock (typeof(PollingManager))
				{
					return _state == PollingState.Polling;
				}
			}
		}

		public static IPollingStrategy Strategy
		{
			get 
			{
				lock(typeof(PollingManager))
				{
					return _pollingStrategy; 
				}
			}
			set
			{
				// Polling is stopped while the strategy is swapped, then restarted with the
				// previous managers only if it was running before.
				bool pollingState = IsPolling;
				Stop();
				lock(typeof(PollingManager))
				{
					_pollingStrategy = value;
				}
				if (pollingState == true)
				{
					Start(_manager, _eventManager);
				}
			}
		}

		private static void Wait()
		{			
			int time;

			lock(typeof(PollingManager))
			{
				if (_state == PollingState.Stopping)
				{
					_state = PollingState.Stopped;
					_stoppedEvent.Set();
					return;
				}
			}
			// The timer is one-shot (period Infinite), so the next Poll is scheduled only after
			// this one ends and ticks never overlap.
			time = _pollingStrategy.TimeToWait;

			// create a timeout for before polling a node
			if (_timer == null)
				_timer = new Timer(new TimerCallback(Poll), null, time, Timeout.Infinite);
			else
				_timer.Change(time, Timeout.Infinite);
		}

		private static void Poll(object state)
		{
			try 
			{
				// The strategy is read once per tick, so a concurrent swap does not split one tick
				// across two strategies.
				IPollingStrategy pollingStrategy = Strategy;
				if (pollingStrategy != null)
				{
					// A target that is not a PollTarget is ignored for this tick.
					PollTarget pollTarget = pollingStrategy.GetNext() as PollTarget;
					if (pollTarget != null)
					{
						// Failures from a single node are logged and dropped so one device cannot halt
						// polling.
						try
						{
							PollNode(pollTarget.Node);
						}
						catch(Exception ex)
						{ 
							if ( _log.IsDebugEnabled )
								_log.Info(string.Format(LOGFORMAT, "Exception polling " + pollTarget.Node.Name + ": " + ex.Message));
						}
					}
				}
			}
			catch (Exception ex)
			{
				if ( _log.IsDebugEnabled )
					_log.Info(string.Format(LOGFORMAT, "Exception: " + ex.Message));

			}
			// Reached after caught exceptions too, so the loop either reschedules itself or
			// completes a pending stop.
			Wait();
		}

		private static void PollNode(INode node)
		{
			if(_log.IsInfoEnabled)
				_log.Info(string.Format(LOGFORMAT, "PollNode : " + node.Name));

			// Only Node instances can be polled, since InternalPoll lives on Node. A false result
			// raises NotSupportedException, which Poll logs and drops.
			Node nodeToPoll = node as Node;
			if(nodeToPoll == null)
			{
				if ( _log.IsErrorEnabled )
					_log.Error("The polling strategy returned an INode that is not a Node");
				return;
			}
			// Poll the verb. At the end of the process the node has enough information
			// to work out the next node to poll in most cases.
			if(nodeToPoll.InternalPoll() == false)
				throw new NotSupportedException("Poll verb not supported.");
		}

		private static void OnNetworkChanged(IEvent e)
		{
			lock(typeof(PollingManager))
			{
				if ( _log.IsDebugEnabled )
					_log.Info(string.Format(LOGFORMAT, "OnNetworkChanged"));

				// Rebuilds the queue lists from the manager's current nodes and resets the
				// strategy with them.
				Strategy.Reset(CommandTargetsOnQueue);
			}
		}

		private static ICommandTargetsOnQueue[] CommandTargetsOnQueue
		{
			get 
			{
				ICommandTargetsOnQueue[] commandsOnQueue = null;
				if (commandsOnQueue == null)
				{
					// Groups pollable nodes by their command queue's ID, so nodes sharing a queue
					// land in one CommandTargetsOnQueue. Example: nodes A and B on queue 1 and C
					// on queue 2 give two entries, one holding A and B.
					Hashtable commandTargetQueueTable = new Hashtable();

					lock (typeof(PollingManager))
					{
						foreach(INode n in _manager.Nodes)
						{
							Node node = (Node) n;
							// Only enabled nodes that have a Poll verb and a command queue become
							// poll targets.
							if(SupportsPollVerb(node) == true 
								&& node.Enabled == true && node.Commands != null)
							{
								CommandTargetsOnQueue q = GetCommandTargetsForQueue(node.Commands, commandTargetQueueTable);
								q.Add(new PollTarget(node));
							}
						}
					}
					commandsOnQueue = new ICommandTargetsOnQueue[commandTargetQueueTable.Count];
					// The array follows the Hashtable's order, not the manager's node order.
					commandTargetQueueTable.Values.CopyTo(commandsOnQueue, 0);
				}
				return commandsOnQueue; 
			}
		}

		private static CommandTargetsOnQueue GetCommandTargetsForQueue(CommandQueue cq, Hashtable commandTargetQueueTable)
		{
			object existing = commandTargetQueueTable[cq.ID];
			if (existing != null)
				return ((CommandTargetsOnQueue)existing);

			CommandTargetsOnQueue ct = new CommandTargetsOnQueue(cq);
			commandTargetQueueTable[cq.ID] = ct;
			return ct;			
		}

		private static bool SupportsPollVerb(INode node)
		{
			if (node == null)
				return false;

			// A node counts as pollable when its verbs contain an entry named Poll.
			object pollVerb = node.Verbs.Get("Poll");
			if (pollVerb == null)
				return false;
			else
				return true;
		}
	}
}
