using System;
using System.Globalization;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Core.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Base of a plug-in instance that a manager holds: its type URI, id and (renamable) name.
	/// </summary>
	public abstract class PlugIn<T> : MarshalByRefObject, IPlugIn, IPublisher, IDisposable
	{
		readonly string _uri;
		readonly Guid _id;
		string _name;
		PlugInManagerContext _context;

		/// <summary>The manager and feature are those the plug-in belongs to.</summary>
		protected PlugIn(IBasicManager<T> manager, string uri, Guid id, string name, string feature)
		{
			_uri = uri;
			_id = id;
			_name = name;
		}

		public PlugInManagerContext Context
		{
			get { return _context; }
			set { _context = value; }
		}

		public virtual string URI
		{
			get { return _uri; }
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

		public virtual string GetName(CultureInfo ci)
		{
			return _name;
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
	}
}
