using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;
using System.Collections.Generic;

namespace GARMETEC.Service.Devices
{
	internal class CommandTargetsOnQueue : ICommandTargetsOnQueue
	{
		private IIsEmpty _queue;
		private IPollTarget[] _targetCache;

	   public CommandTargetsOnQueue(IIsEmpty cq)
		{
			_queue = cq;
		}

		#region ICommandTargetsOnQueue Members

		public long Length
		{
			get { return _targets.Count; }
		}

	  /// <summary>
	  /// Every caller gets the same cached array until Add clears it.
	  /// </summary>
	  public IPollTarget[] CommandTargets
		{
			// cache this value, because the commands accessing it will be from enumeration.
			// The command queue will clear out the cache once it is altered
			get
			{
				if (_targetCache == null)
					_targetCache = _targets.ToArray();

				return _targetCache;
			}
		}

		public bool CanPoll
		{
			// Targets may be polled only while the queue is empty.
			get { return _queue.IsEmpty; }
		}

		#endregion

		#region Methods

		public void Add(IPollTarget target)
		{
			_targets.Add(target);
			// Clearing the cache makes the next CommandTargets read include the new target.
			_targetCache = null;
		}

		#endregion
		List<IPollTarget> _targets = new List<IPollTarget>();
	}
}
