/*
 * Event classes that carry device, group, property, packet and command changes to subscribers.
 * Each constructor hands EventBase a fixed event id, such as "Network", "Group", "Status" or
 * "Commands", together with its publisher, and keeps its own payload in read-only fields set once.
 * Packet events build their id from the node instead. Command events add a second way to match a
 * subscriber, because the command itself counts as a publisher. The ChangeHint enums are nested,
 * so each is named through its event class.
 */
using System;
using System.Globalization;

namespace GARMETEC.Service.Api.Devices
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A device was added, removed, renamed or got another connection ("Network").
	/// </summary>
	public class NetworkChangedEvent : EventBase
	{
		/// <summary>
		/// Tells subscribers which of the four changes the event reports; Node is the device it
		/// applies to.
		/// </summary>
		public enum ChangeHint
		{
			Add,
			Remove,
			/// <summary>
			/// Removed is a second name for Remove with the same underlying value, so the two
			/// compare equal and cannot both appear as case labels in one switch.
			/// </summary>
			Removed = Remove,
			Rename,
			ConnectionChange
		}

		readonly ChangeHint _hint;
		readonly INode _node;

		public NetworkChangedEvent(IResourceManager rm, IPublisher publisher, ChangeHint hint, INode node)
			: base("Network", publisher)
		{
			_hint = hint;
			_node = node;
		}

		public ChangeHint Hint { get { return _hint; } }

		public INode Node { get { return _node; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A group was created, removed or renamed ("Group").
	/// </summary>
	public class GroupEvent : EventBase
	{
		public enum ChangeHint
		{
			Created,
			Removed,
			/// <summary>
			/// GROUP_DELETE shares Removed's value, so code testing either name matches the same
			/// events.
			/// </summary>
			GROUP_DELETE = Removed,
			Renamed
		}

		readonly ChangeHint _hint;
		readonly IGroup _group;

		public GroupEvent(IResourceManager rm, IPublisher publisher, ChangeHint hint, IGroup group)
			: base("Group", publisher)
		{
			_hint = hint;
			_group = group;
		}

		public ChangeHint Hint { get { return _hint; } }

		public IGroup Group { get { return _group; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A device of a group changed ("GroupChanged").
	/// </summary>
	public class GroupChangedEvent : EventBase
	{
		public enum ChangeHint
		{
			Rename
		}

		readonly IGroup _group;
		readonly ChangeHint _hint;
		readonly INode _node;

		/// <summary>
		/// Unlike the other events, this one gives EventBase no publisher; the group and the
		/// changed node travel only in the event's own properties.
		/// </summary>
		public GroupChangedEvent(IResourceManager rm, IGroup group, ChangeHint hint, INode node)
			: base("GroupChanged", null)
		{
			_group = group;
			_hint = hint;
			_node = node;
		}

		public IGroup Group { get { return _group; } }

		public ChangeHint Hint { get { return _hint; } }

		public INode Node { get { return _node; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// System properties changed ("SystemProperties").
	/// </summary>
	public class SystemPropertyChangedEvent : EventBase
	{
		readonly ChangedProperty[] _properties;

		public SystemPropertyChangedEvent(IPublisher publisher, ChangedProperty[] properties)
			: base("SystemProperties", publisher)
		{
			_properties = properties;
		}

		public ChangedProperty[] Properties { get { return _properties; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A device's properties changed ("Status").
	/// </summary>
	public class StatusEvent : EventBase
	{
		/// <summary>
		/// Each entry names one property with its old and new values; the constructor keeps the
		/// array as passed, without copying it.
		/// </summary>
		readonly ChangedProperty[] _properties;

		public StatusEvent(IPublisher node, ChangedProperty[] properties)
			: base("Status", node)
		{
			_properties = properties;
		}

		/// <summary>
		/// The as cast yields null instead of throwing when Source is not an INode, which can
		/// happen because the constructor accepts any IPublisher.
		/// </summary>
		public INode Node { get { return Source as INode; } }

		public ChangedProperty[] Properties { get { return _properties; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Traffic between a device and its driver, published under StockEvents.GetPacketEventID.
	/// </summary>
	public class PacketEvent : EventBase
	{
		readonly string _information;

		protected PacketEvent(INode node, string information)
			: base(StockEvents.GetPacketEventID(node, true), node as IPublisher)
		{
			_information = information;
		}

		public string Information { get { return _information; } }
	}

	//-------------------------------------------------------------------------
	public class PacketReceivedEvent : PacketEvent
	{
		public PacketReceivedEvent(INode node, string information)
			: base(node, information)
		{
		}
	}

	//-------------------------------------------------------------------------
	public class PacketSentEvent : PacketEvent
	{
		public PacketSentEvent(INode node, string information)
			: base(node, information)
		{
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A command's events ("Commands"): a subscription for the command itself, or for the
	/// device that reports it, receives them.
	/// </summary>
	public abstract class CommandEvent : EventBase
	{
		readonly ICommand _command;
		readonly string _commandName;
		readonly bool _loggable;

		protected CommandEvent(ICommand command, IPublisher publisher, bool loggable)
			: base("Commands", publisher)
		{
			_command = command;
			// The name is resolved once, in the UI culture current at construction, so CommandName
			// keeps that language even if the culture changes later.
			_commandName = command.GetName(CultureInfo.CurrentUICulture);
			_loggable = loggable;
		}

		public ICommand Command { get { return _command; } }

		public string CommandName { get { return _commandName; } }

		public bool Loggable { get { return _loggable; } }

		public override bool IsPublishedBy(IPublisher publisher)
		{
			// A reference check lets a subscription on the command object itself match; any other
			// publisher goes to the base class's test.
			return publisher == _command || base.IsPublishedBy(publisher);
		}
	}

	//-------------------------------------------------------------------------
	public class CommandSubmittedEvent : CommandEvent
	{
		public CommandSubmittedEvent(IResourceManager rm, ICommand command, IPublisher publisher, bool loggable)
			: base(command, publisher, loggable)
		{
		}
	}

	//-------------------------------------------------------------------------
	public class CommandStartedEvent : CommandEvent
	{
		public CommandStartedEvent(IResourceManager rm, ICommand command, IPublisher publisher, bool loggable)
			: base(command, publisher, loggable)
		{
		}
	}

	//-------------------------------------------------------------------------
	public class CommandProgressEvent : CommandEvent
	{
		readonly int _percentComplete;
		readonly LocalisedMessage _message;

		public CommandProgressEvent(ICommand command, int percentComplete, LocalisedMessage message, IPublisher publisher)
			: base(command, publisher, false)
		{
			_percentComplete = percentComplete;
			_message = message;
		}

		public int PercentComplete { get { return _percentComplete; } }

		public LocalisedMessage Message { get { return _message; } }
	}

	//-------------------------------------------------------------------------
	public class CommandCompletedEvent : CommandEvent
	{
		readonly CmdStatus _status;
		readonly object _result;

		public CommandCompletedEvent(IResourceManager rm, ICommand command, CmdStatus status, object result, IPublisher publisher, bool loggable)
			: base(command, publisher, loggable)
		{
			// Status and result are stored as passed; the event does not inspect or copy them.
			_status = status;
			_result = result;
		}

		public CmdStatus Status { get { return _status; } }

		public object Result { get { return _result; } }
	}
}
