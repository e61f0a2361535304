// Part of the service program stand-in: the items of a stand-in service kept in an XML file of the host's
// settings folder, read on first use (from a sample when the file is missing) and written after each change.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ServiceHost
{
	abstract class SavedList<T>
	{
		readonly List<T> _items = new List<T>();
		readonly string _fileName;
		readonly string _sample;
		string _file;

		protected SavedList(string fileName, string sample)
		{
			_fileName = fileName;
			_sample = sample;
		}

		protected abstract T Read(XElement element);

		protected abstract XElement Write(T item);

		public IEnumerable Instances
		{
			get { return Items; }
		}

		protected List<T> Items
		{
			get
			{
				lock (this)
				{
					if (_file == null)
					{
						_file = Path.Combine(ConfigurationStore.Folder, _fileName);
						XElement root = File.Exists(_file) ? XElement.Load(_file) : XElement.Parse(_sample);
						foreach (XElement element in root.Elements())
							_items.Add(Read(element));
					}
					return new List<T>(_items);
				}
			}
		}

		/// <summary>Writes every item to the file; the items call it after each change.</summary>
		internal void Save()
		{
			lock (this)
				new XElement(XElement.Parse(_sample).Name, _items.Select(Write)).Save(_file);
		}
	}
}
