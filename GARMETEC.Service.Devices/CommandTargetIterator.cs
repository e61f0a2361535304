using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// implements a predictable, thread safe iteration through devices needing comms
	/// </summary>
	internal class CommandTargetIterator
	{
		private int _pollingPosition;
		private readonly ICommandTargetsOnQueue _queue;

		public CommandTargetIterator(ICommandTargetsOnQueue queue)
		{
			_queue = queue;
		}

		#region IPollTargetEnumerator Members

		// gets the next item in the list.

		public IPollTarget GetNext()
		{
			// Null while commands are pending on the queue.
			if (!_queue.CanPoll)
				return null;

			// snapshot of the command queue.
			IPollTarget[] targets = _queue.CommandTargets;
			// Null while the queue has no targets yet.
			if (targets.Length == 0)
				return null;

			// The position is read, advanced and wrapped under one lock, so concurrent callers
			// neither skip nor repeat a target.
			lock (this)
			{
				IPollTarget ret = targets[_pollingPosition++];
				// The position wraps, giving round-robin order; with 3 targets it runs 0, 1, 2, 0.
				_pollingPosition %= targets.Length;

				return ret;
			}
		}
		#endregion
	}
}
