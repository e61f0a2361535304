using System;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// PollTarget is a wrapper class so information can be attached to the target.
	/// </summary>
	internal class PollTarget : IPollTarget, IID
	{
		private INode _target;
		private object _tag;

		/// <summary>
		/// Wraps the node so that each poll target can carry its own Tag.
		/// </summary>
		public PollTarget(INode target)
		{
			_target = target;
		}

		#region IPollTarget Members

		public object Tag
		{
			get { return _tag; }
			set { _tag = value; }
		}
		#endregion


		#region IID Members

		public Guid ID
		{
			// The ID is always the wrapped node's ID.
			get { return _target.ID; }
		}
		#endregion

		public INode Node
		{
			get { return _target; }
		}
	}
}
