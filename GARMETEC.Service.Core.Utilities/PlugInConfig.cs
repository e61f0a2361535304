/*
 * Holds a plug-in's settings in two forms. PlugInConfig is a Hashtable whose accessors lock
 * SyncRoot, and SetProperty and RemoveProperty raise Changed with the property's name.
 * PlugInPropertyBag shows a dictionary to the XmlSerializer as an array of name/value Property
 * items.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Xml.Serialization;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Core.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A plug-in's configuration: a thread-safe name/value dictionary that reports changes.
	/// </summary>
	public class PlugInConfig : Hashtable, IPlugInConfig, IDisposable
	{
		public event EventHandler<PropertyChangedEventArgs> Changed;

		public object GetProperty(string name, object defaultValue)
		{
			lock (SyncRoot)
				return ContainsKey(name) ? this[name] : defaultValue;
		}

		public void SetProperty(string name, object value)
		{
			lock (SyncRoot)
				this[name] = value;
			// Changed is raised after the lock is released, so handlers run outside it.
			OnChanged(name);
		}

		public void RemoveProperty(string name)
		{
			lock (SyncRoot)
				Remove(name);
			// Changed is raised even when the name was not present.
			OnChanged(name);
		}

		public bool Contains(string keyName)
		{
			lock (SyncRoot)
				return ContainsKey(keyName);
		}

		public bool TryGetValue(string name, out object val)
		{
			lock (SyncRoot)
			{
				// Hashtable's indexer gives null for a missing key, so val is null whenever false
				// is returned.
				val = this[name];
				return ContainsKey(name);
			}
		}

		public override void Clear()
		{
			lock (SyncRoot)
				base.Clear();
		}

		public IDictionary CloneDictionary()
		{
			lock (SyncRoot)
				return new Hashtable(this);
		}

		/// <summary>Replaces the whole configuration; null empties it.</summary>
		public void SetProperties(IDictionary properties)
		{
			// Neither this nor Clear raises Changed; the entries are replaced in one locked step.
			lock (SyncRoot)
			{
				base.Clear();
				if (properties != null)
					foreach (DictionaryEntry entry in properties)
						this[entry.Key] = entry.Value;
			}
		}

		public void Dispose()
		{
			// Drops every subscriber; later changes still update the table but notify nobody.
			Changed = null;
		}

		void OnChanged(string name)
		{
			EventHandler<PropertyChangedEventArgs> handler = Changed;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A saved name/value dictionary that the XmlSerializer can write: Items holds its entries.
	/// </summary>
	[Serializable]
	public class PlugInPropertyBag
	{
		IDictionary _propertyBag;

		public PlugInPropertyBag()
			: this(new Hashtable())
		{
		}

		public PlugInPropertyBag(IDictionary propertyBag)
		{
			_propertyBag = propertyBag;
		}

		/// <summary>
		/// The XmlSerializer skips the dictionary and writes Items instead.
		/// </summary>
		[XmlIgnore]
		public IDictionary PropertyBag
		{
			get { return _propertyBag; }
			set { _propertyBag = value; }
		}

		public Property[] Items
		{
			get
			{
				Property[] items = new Property[_propertyBag.Count];
				int i = 0;
				foreach (DictionaryEntry entry in _propertyBag)
					items[i++] = new Property((string)entry.Key, entry.Value);
				return items;
			}
			set
			{
				// Setting Items swaps in a new Hashtable rather than filling the old one; a
				// repeated Name keeps its last value.
				_propertyBag = new Hashtable();
				foreach (Property item in value)
					_propertyBag[item.Name] = item.Value;
			}
		}

		//---------------------------------------------------------------------
		[Serializable]
		public class Property
		{
			public Property()
			{
			}

			public Property(string name, object value)
			{
				Name = name;
				Value = value;
			}

			[XmlAttribute]
			public string Name { get; set; }

			public object Value { get; set; }
		}
	}
}
