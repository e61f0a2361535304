using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace GARMETEC.Service.Api.Devices
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A device on the network.
	/// </summary>
	public interface INode : IPlugIn
	{
		VerbCollection Verbs { get; }

		IPropertyBag Properties { get; }

		string ConnectionURI { get; }

		bool Enabled { get; }
	}

	//-------------------------------------------------------------------------
	public interface INodeManager : IBasicPlugInManager<INode>, IPlugInFactoryProvider, IPlugInInfoProvider
	{
		INode[] Nodes { get; }

		INode Create(string description, string URI, string connectionURI, IDictionary properties);

		bool Remove(INode node);

		INode LookUp(string name);

		INode LookUp(Guid nodeID);

		NodeSnapshot GetSnapshot(INode node, NodeSnapshotHint hint);

		NodeSnapshotCollection GetAllSnapshots(NodeSnapshotHint hint);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A device's current values by name.
	/// </summary>
	public interface IPropertyBag
	{
		object this[string propertyName] { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Name/value configuration of a node whose driver is not IConfigurable.
	/// </summary>
	public interface INodeConfig
	{
		object GetProperty(string name, object defaultValue);

		void SetProperty(string name, object value);

		bool Supported { get; }
	}

	//-------------------------------------------------------------------------
	[Flags]
	public enum NodeSnapshotHint
	{
		Normal = 0,
		Extended = 1
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A node's name, id and type at one moment; Extended adds its properties.
	/// </summary>
	[Serializable]
	public class NodeSnapshot
	{
		readonly string _name;
		readonly Guid _id;
		readonly string _uri;
		readonly string _connectionURI;
		readonly IDictionary _properties;

		public NodeSnapshot(INode node)
			: this(node, null)
		{
		}

		public NodeSnapshot(INode node, IDictionary properties)
		{
			_name = node.Name;
			_id = node.ID;
			_uri = node.URI;
			_connectionURI = node.ConnectionURI;
			_properties = properties;
		}

		public string Name { get { return _name; } }

		public Guid ID { get { return _id; } }

		public string URI { get { return _uri; } }

		public string ConnectionURI { get { return _connectionURI; } }

		/// <summary>Null unless the snapshot is extended.</summary>
		public IDictionary Properties { get { return _properties; } }
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class NodeSnapshotCollection : IEnumerable
	{
		readonly NodeSnapshot[] _snapshots;

		public NodeSnapshotCollection(NodeSnapshot[] snapshots)
		{
			_snapshots = snapshots;
		}

		public int Count { get { return _snapshots.Length; } }

		public NodeSnapshot this[int index] { get { return _snapshots[index]; } }

		public IEnumerator GetEnumerator()
		{
			return _snapshots.GetEnumerator();
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The model information of an installed device model (PlugInInfo.ModelInfo).
	/// </summary>
	[Serializable]
	public class DeviceModelInfo
	{
		readonly string _category;
		readonly string[] _sharingProtocols;
		readonly bool _requiresConnection;
		readonly bool _supportsImageDesign;
		readonly bool _browsable;
		readonly bool _supportsUploadingItfs;
		string[] _connectionURIs = new string[0];

		public DeviceModelInfo(string category, string[] sharingProtocols, bool requiresConnection,
		                       bool supportsImageDesign, bool browsable, bool supportsUploadingItfs)
		{
			_category = category;
			_sharingProtocols = sharingProtocols;
			_requiresConnection = requiresConnection;
			_supportsImageDesign = supportsImageDesign;
			_browsable = browsable;
			_supportsUploadingItfs = supportsUploadingItfs;
		}

		public void SetConnectionURIs(string[] connectionURIs)
		{
			_connectionURIs = connectionURIs ?? new string[0];
		}

		public string Category { get { return _category; } }

		public string[] SharingProtocols { get { return _sharingProtocols; } }

		public bool RequiresConnection { get { return _requiresConnection; } }

		public bool SupportsImageDesign { get { return _supportsImageDesign; } }

		public bool Browsable { get { return _browsable; } }

		public bool SupportsUploadingItfs { get { return _supportsUploadingItfs; } }

		/// <summary>Example connection URIs the model can be reached by.</summary>
		public string[] ConnectionURIs { get { return _connectionURIs; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A property change: name, old and new value; removed properties have no new value.
	/// </summary>
	[Serializable]
	public class ChangedProperty
	{
		readonly string _name;
		readonly object _oldValue;
		readonly object _newValue;

		public ChangedProperty(string name, object oldValue, object newValue)
		{
			_name = name;
			_oldValue = oldValue;
			_newValue = newValue;
		}

		public string Name { get { return _name; } }

		public object OldValue { get { return _oldValue; } }

		public object NewValue { get { return _newValue; } }

		public bool IsRemoved { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A group of devices.
	/// </summary>
	public interface IGroup : IID
	{
		string Name { get; set; }

		INode[] Nodes { get; }

		void Add(INode node);

		void Remove(INode node);
	}

	//-------------------------------------------------------------------------
	public interface IGroupManager : IBasicManager<IGroup>
	{
		IGroup[] Groups { get; }

		IGroup Create(string description);

		bool Remove(IGroup group);

		IGroup LookUp(string name);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// What is saved of a group: its name, id and the ids of its devices.
	/// </summary>
	[Serializable]
	public class GroupInfo
	{
		public GroupInfo()
		{
			Nodes = new Guid[0];
		}

		public GroupInfo(string name, Guid id, Guid[] nodes)
		{
			Name = name;
			ID = id;
			Nodes = nodes;
		}

		public string Name { get; set; }

		public Guid ID { get; set; }

		public Guid[] Nodes { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Receives the commands of a device.
	/// </summary>
	public interface ICommandTarget
	{
		string Name { get; }

		void SubmitCommand(ICommand command);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A command queued on a device: its arguments are the driver's command object.
	/// </summary>
	public interface ICommand : IPublisher, IID
	{
		object Args { get; }

		object Tag { get; set; }

		Guid SessionID { get; }

		bool Visible { get; }

		void Submit();
	}

	//-------------------------------------------------------------------------
	public interface IVerb
	{
		string Name { get; }

		ICommand CreateCommand();
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The verbs of a device, by name.
	/// </summary>
	[Serializable]
	public class VerbCollection : IEnumerable
	{
		readonly List<IVerb> _verbs = new List<IVerb>();

		public void Add(IVerb verb)
		{
			_verbs.Add(verb);
		}

		/// <summary>Null when the device has no verb of that name.</summary>
		public IVerb Get(string name)
		{
			return _verbs.Find(delegate(IVerb v) { return v.Name == name; });
		}

		public int Count { get { return _verbs.Count; } }

		public IEnumerator GetEnumerator()
		{
			return _verbs.GetEnumerator();
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A device's connection URI, as a transaction sets it.
	/// </summary>
	[Serializable]
	public class ConnectionInfo
	{
		public ConnectionInfo(INode node, string connectionURI)
		{
			Node = node;
			ConnectionURI = connectionURI;
		}

		public INode Node { get; private set; }

		public string ConnectionURI { get; private set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Connection changes applied in order when committed.
	/// </summary>
	public interface IConnectionTransaction
	{
		void Disable(INode[] nodes);

		void Enable(INode node);

		void SetConnection(INode node, string connectionURI);

		void SetInfo(ConnectionInfo[] infos);

		void Commit();
	}

	//-------------------------------------------------------------------------
	public interface IConnectionTransactionCreator
	{
		IConnectionTransaction Create();
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Event ids of the packet events of one node.
	/// </summary>
	public static class StockEvents
	{
		/// <summary>
		/// "Packets.{id}" for all traffic; "Packets.{id}.NoPoll" leaves out the traffic of polls.
		/// </summary>
		public static string GetPacketEventID(INode node, bool includePolls)
		{
			return includePolls ? "Packets." + node.ID : "Packets." + node.ID + ".NoPoll";
		}
	}
}
