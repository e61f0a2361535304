using System;
using System.Collections;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// Hands out poll targets by cycling through a shuffled list of per-queue iterators, so each
	/// command queue gets a share of polls in proportion to its number of targets.
	/// </summary>
	internal class RoundRobinPollingStrategy : IPollingStrategy
	{
		private int _pollingTime = 50;
		private int _pollingPosition;
		private CommandTargetIterator[] _masterPollQueue;

		public void Reset(ICommandTargetsOnQueue[] commandsOnQueue)
		{
			_pollingPosition = 0;
			_masterPollQueue = null;

			ArrayList masterQ = new ArrayList();
			foreach(ICommandTargetsOnQueue cq in commandsOnQueue)
			{
				// Because some devices on the queue may not be able to
				// Poll, we need to 'weight' the masterQ so that the ones on the
				// queue that can poll get polled more a proportionately.
				CommandTargetIterator iter = new CommandTargetIterator(cq);
				// A queue with 3 targets is added 3 times, so it gets 3 slots for each 1 slot of a
				// single-target queue.
				for(int i=0; i<cq.Length; i++)
				{
					masterQ.Add(iter);
				}
			}
			_masterPollQueue = (CommandTargetIterator[])masterQ.ToArray(typeof(CommandTargetIterator));
			RandomizeMasterPollQueue();
		}

		public IPollTarget GetNext()
		{
			if(_masterPollQueue == null)
				return null;

			// Tries each slot at most once. Returns null when no iterator yields a target on a
			// full pass.
			for (int i = 0; i < _masterPollQueue.Length; i++)
			{
				// Wraps the position before indexing, so it stays in range after Reset shrinks the
				// list.
				_pollingPosition %= _masterPollQueue.Length;

				CommandTargetIterator iter = _masterPollQueue[_pollingPosition++];
				IPollTarget target = iter.GetNext();
				if (target != null)
					return target;
			}

			return null;
		}

		public int TimeToWait
		{
			set {	_pollingTime = value; }
			get { return _pollingTime; }
		}

		private void RandomizeMasterPollQueue()
		{
			if(_masterPollQueue == null)
				return;
			Random r = new Random((int)DateTime.Now.Ticks);
			for(int i=0; i<_masterPollQueue.Length/2; i++)
			{
				// Next's upper bound is exclusive, so Length lets every slot, the last too, be picked.
				int p = r.Next(_masterPollQueue.Length);
				int t = r.Next(_masterPollQueue.Length);

				CommandTargetIterator tmp = _masterPollQueue[p];
				_masterPollQueue[p] = _masterPollQueue[t];
				_masterPollQueue[t] = tmp;
			}
		}
	}
}
