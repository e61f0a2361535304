/*
 * Chooses the next poll target. Among queues that can poll, it picks the target whose last poll is
 * longest ago, provided that gap exceeds the target's own minimum poll time. Per-target timing
 * lives in a PollInfo stored in each target's Tag. Reset or a configuration change marks that
 * cache stale, and the next GetNext rebuilds it, keeping last-poll times and reading fresh
 * minimums from the configuration. Initialize or the config constructor must run, and Reset must
 * supply the queues, before GetNext is called.
 */
using System;
using System.ComponentModel.Design;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	internal class MinimumTimePollingStrategy : IPollingStrategy, ISystemServiceInit, IDisposable
	{
		private ICommandTargetsOnQueue[] _commandsOnQueue;
		private IMinimumTimePollingStrategyConfig _config;
		private bool _cached = false;

		public MinimumTimePollingStrategy()
		{
		}

		internal MinimumTimePollingStrategy(IMinimumTimePollingStrategyConfig config)
		{
			Initialise(config);
		}

		public void Initialize(IServiceContainer services)
		{
			// Used when created as a system service: the configuration is built from the service
			// container.
			Initialise(new MinimumTimePollingStrategyConfig(services));
		}

		public void Dispose()
		{
			if(_config != null)
			{
				// Unsubscribing first means the disposed config can no longer invalidate this
				// strategy's cache.
				_config.Changed -= new EventHandler(_config_Changed);
				IDisposable d = _config as IDisposable;
				if (d != null)
				{
					d.Dispose();
				}
				_config = null;
			}
		}

		public void Reset(ICommandTargetsOnQueue[] commandsOnQueue)
		{
			_commandsOnQueue = commandsOnQueue;
			InvalidateCache();
		}

		public IPollTarget GetNext()
		{
			RebuildCache();
			// The same timestamp is used for choosing and for stamping the chosen target, so its
			// next gap is measured from the decision time.
			DateTime now = DateTime.Now;
			IPollTarget pollTarget = GetTargetToPoll(now);
			if (pollTarget != null)
			{
				PollInfo pi = (PollInfo) pollTarget.Tag;
				pi.LastPolled = now;
			}
			return pollTarget;
		}

		public int TimeToWait
		{
			// PollingManager waits this many milliseconds between GetNext calls. Targets not yet
			// due are skipped, so this is the finest polling granularity.
			get {return 50;}
		}

		private class PollInfo
		{
			private DateTime _lastPolled;
			private int _minPollTime;
			
			public PollInfo(DateTime lastPolled, int minPollTime)
			{
				_lastPolled = lastPolled;
				_minPollTime = minPollTime;
			}

			public DateTime LastPolled 
			{
				get { return _lastPolled; }
				set { _lastPolled = value; }
			}

			public int MinPollTime 
			{
				get { return _minPollTime; }
			}
		}

		private IPollTarget GetTargetToPoll(DateTime now)
		{
			IPollTarget pollTarget = null;
			// Starts below any elapsed time, so the first due target is taken, and a later one
			// replaces it only if it has waited strictly longer. Example: with 100 ms minimums,
			// targets last polled 150 ms and 300 ms ago give the 300 ms one, while one polled 80
			// ms ago is not due.
			double polledWithin = Double.MinValue;
			foreach(ICommandTargetsOnQueue commandsOnQueue in _commandsOnQueue)
			{
				if (commandsOnQueue.CanPoll)
				{
					foreach(IPollTarget target in commandsOnQueue.CommandTargets)
					{
						// timestamp on target
						PollInfo pi = target.Tag as PollInfo;
						// if NEVER POLL don't poll
						if (pi.MinPollTime == -1)
							continue;

						double currentTimeElapsed = (now - pi.LastPolled).TotalMilliseconds;
						if (currentTimeElapsed > pi.MinPollTime 
							&& currentTimeElapsed > polledWithin)
						{
							polledWithin = currentTimeElapsed;
							pollTarget = target;
						}
					}
				}
			}
			return pollTarget;
		}

		private void InvalidateCache()
		{
			// Takes the same lock as RebuildCache, so an invalidation arriving mid-rebuild waits
			// and then marks the new cache stale again.
			lock (this)
			{
				_cached = false;
			}
		}

		private void RebuildCache()
		{
			lock (this)
			{
				if (_cached)
					return;

				foreach(ICommandTargetsOnQueue commandsOnQueue in _commandsOnQueue)
				{
					foreach(IPollTarget target in commandsOnQueue.CommandTargets)
					{
						PollInfo oldInfo = target.Tag as PollInfo;
						// A target added since the last rebuild gets DateTime.MinValue, so its
						// elapsed time is enormous and it is due at once.
						DateTime lastPolled = (oldInfo == null) ? DateTime.MinValue : oldInfo.LastPolled; 
						
						// A fresh PollInfo replaces the old one so a changed minimum poll time
						// takes effect, while the last-poll time is carried over.
						target.Tag = new PollInfo(lastPolled, _config.GetMinPollTime(target));
					}
				}
				_cached = true;
			}
		}

		private void Initialise(IMinimumTimePollingStrategyConfig config)
		{
			_config = config;
			_config.Changed += new EventHandler(_config_Changed);
		}

		private void _config_Changed(object sender, EventArgs e)
		{
			InvalidateCache();
		}
	}
}
