/*
 * Declares the events and the manager interface for machine-triggered group selection.
 * MachineGroupSelectEvent carries a device's request for a job, together with the groups whose
 * devices are to receive it. MachineGroupSelectChangedEvent reports the feature being switched on
 * or off for one group. IMachineGroupSelectManager holds that per-group switch and is itself an
 * IPublisher. Both events pass the same name, "MachineGroupSelect", to EventBase, so a handler
 * that must tell them apart has to test their type.
 */
using System;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Api.Control
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A device asked for a job ("MachineGroupSelect"): the devices of its groups are to get it.
	/// </summary>
	public class MachineGroupSelectEvent : EventBase
	{
		readonly string _jobID;
		readonly INode _trigger;
		readonly IGroup[] _groups;
		readonly bool _downloadToTrigger;
		readonly string _username;

		/// <summary>
		/// The source is the trigger cast with as, so it is null when the trigger node does not
		/// implement IPublisher.
		/// </summary>
		public MachineGroupSelectEvent(string jobID, INode trigger, IGroup[] groups, bool downloadToTrigger, string username)
			: base("MachineGroupSelect", trigger as IPublisher)
		{
			_jobID = jobID;
			_trigger = trigger;
			_groups = groups;
			_downloadToTrigger = downloadToTrigger;
			_username = username;
		}

		public string JobID { get { return _jobID; } }

		public INode Trigger { get { return _trigger; } }

		/// <summary>
		/// The array is held by reference, so later changes to the caller's array show through
		/// Groups.
		/// </summary>
		public IGroup[] Groups { get { return _groups; } }

		public bool DownloadToTrigger { get { return _downloadToTrigger; } }

		public string Username { get { return _username; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Machine-triggered group select was enabled or disabled for a group.
	/// </summary>
	public class MachineGroupSelectChangedEvent : EventBase
	{
		readonly IGroup _group;
		readonly bool _enabled;

		public MachineGroupSelectChangedEvent(IResourceManager rm, IPublisher source, IGroup group, bool enabled)
			: base("MachineGroupSelect", source)
		{
			_group = group;
			_enabled = enabled;
		}

		public IGroup Group { get { return _group; } }

		public bool Enabled { get { return _enabled; } }
	}

	//-------------------------------------------------------------------------
	public interface IMachineGroupSelectManager : IPublisher
	{
		bool IsEnabled(IGroup group);

		void SetEnabled(IGroup group, bool enabled);
	}
}
