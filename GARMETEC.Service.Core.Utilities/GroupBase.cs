using System;
using System.Collections.Generic;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Utilities;

namespace GARMETEC.Service.Core.General
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Base of a group of devices: a renamable name, an id and the member devices.
	/// </summary>
	public abstract class GroupBase : MarshalByRefObject, IGroup, IDisposable
	{
		protected readonly List<INode> _nodeList = new List<INode>();
		readonly Guid _id;
		string _name;
		PlugInManagerContext _context;

		protected GroupBase(string name, Guid id)
		{
			_name = name;
			_id = id;
		}

		/// <summary>The devices are added by the caller, who knows them by id.</summary>
		protected GroupBase(GroupInfo info)
			: this(info.Name, info.ID)
		{
		}

		public PlugInManagerContext Context
		{
			get { return _context; }
			set { _context = value; }
		}

		public Guid ID
		{
			get { return _id; }
		}

		/// <summary>Setting a new name calls OnNameChanged.</summary>
		public string Name
		{
			get { return _name; }
			set
			{
				string oldName = _name;
				if (oldName == value)
					return;
				_name = value;
				OnNameChanged(oldName, value);
			}
		}

		public INode[] Nodes
		{
			get
			{
				lock (_nodeList)
					return _nodeList.ToArray();
			}
		}

		/// <summary>A device already in the group is not added twice.</summary>
		public void Add(INode node)
		{
			lock (_nodeList)
				if (!_nodeList.Contains(node))
					_nodeList.Add(node);
		}

		public void Remove(INode node)
		{
			lock (_nodeList)
				_nodeList.Remove(node);
		}

		public GroupInfo GetInfo()
		{
			lock (_nodeList)
				return new GroupInfo(_name, _id, _nodeList.ConvertAll(delegate(INode n) { return n.ID; }).ToArray());
		}

		protected virtual void OnNameChanged(string oldName, string name)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
