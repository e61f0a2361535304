// Stand-in for the service program's data manager ("Data Manager"; the maker's is not to be had): remote
// data sources of job data, each a table of data items (columns) by job id (rows): a writable XML one
// and the production tables. They are kept in DataSources.xml in the host's settings folder; when it is
// missing they start with the sample below.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GARMETEC.Service.Api.Data;

namespace ServiceHost
{
	class DataManager : SavedList<DataSource>, IDataManager
	{
		public const string PRODUCTION_TABLE = "ProductionTableRemoteDataSource";

		const string SAMPLE =
			"<DataSources>" +
			"<DataSource Name='Job Data' URI='RemoteDataSource.XML.Writable'><Item>Batch</Item><Item>BestBefore</Item>" +
			"<Row ID='Job1'><Value Item='Batch'>B0001</Value><Value Item='BestBefore'>2026-06-30</Value></Row></DataSource>" +
			"<DataSource Name='Products' URI='" + PRODUCTION_TABLE + "'><Item>Code</Item><Item>Description</Item>" +
			"<Row ID='P100'><Value Item='Code'>4006381333931</Value><Value Item='Description'>Apple juice 1 l</Value></Row>" +
			"<Row ID='P200'><Value Item='Code'>4006381333948</Value><Value Item='Description'>Orange juice 1 l</Value></Row></DataSource>" +
			"<DataSource Name='Lines' URI='" + PRODUCTION_TABLE + "'><Item>Printer</Item><Item>Speed</Item>" +
			"<Row ID='L1'><Value Item='Printer'>Line 1 printer</Value><Value Item='Speed'>120</Value></Row></DataSource>" +
			"</DataSources>";

		public DataManager()
			: base("DataSources.xml", SAMPLE)
		{
		}

		/// <summary>The source of that name, or null.</summary>
		public IRemoteDataSource Lookup(string name)
		{
			return Items.Find(delegate(DataSource source) { return source.Name == name; });
		}

		protected override DataSource Read(XElement element)
		{
			return new DataSource(this, element);
		}

		protected override XElement Write(DataSource source)
		{
			return source.ToXml();
		}
	}

	class DataSource : IRemoteDataSource, IWritableRemoteDataSourceProvider
	{
		readonly DataManager _manager;
		readonly string _name;
		readonly string _uri;
		readonly List<string> _items = new List<string>();
		readonly SortedDictionary<string, Hashtable> _rows = new SortedDictionary<string, Hashtable>(StringComparer.Ordinal);

		public DataSource(DataManager manager, XElement xml)
		{
			_manager = manager;
			_name = (string)xml.Attribute("Name");
			_uri = (string)xml.Attribute("URI");
			_items.AddRange(xml.Elements("Item").Select(item => item.Value));
			foreach (XElement row in xml.Elements("Row"))
			{
				Hashtable values = new Hashtable();
				foreach (XElement value in row.Elements("Value"))
					values[(string)value.Attribute("Item")] = value.Value;
				_rows[(string)row.Attribute("ID")] = values;
			}
		}

		public XElement ToXml()
		{
			return new XElement("DataSource", new XAttribute("Name", _name), new XAttribute("URI", _uri),
				_items.Select(item => new XElement("Item", item)),
				_rows.Select(row => new XElement("Row", new XAttribute("ID", row.Key),
					row.Value.Cast<DictionaryEntry>().OrderBy(e => (string)e.Key, StringComparer.Ordinal)
						.Select(e => new XElement("Value", new XAttribute("Item", e.Key), e.Value)))));
		}

		public string Name
		{
			get { return _name; }
		}

		public string URI
		{
			get { return _uri; }
		}

		public string[] DataItems
		{
			get
			{
				lock (_manager)
					return _items.ToArray();
			}
		}

		public string[] GetAvailableJobIDs()
		{
			lock (_manager)
				return _rows.Keys.ToArray();
		}

		/// <summary>The row's values of those items that it has; empty for an unknown job id.</summary>
		public IDictionary GetData(string jobID, string[] dataItems)
		{
			Hashtable result = new Hashtable();
			lock (_manager)
			{
				Hashtable row;
				if (_rows.TryGetValue(jobID, out row))
					foreach (string item in dataItems)
						if (row.ContainsKey(item))
							result[item] = row[item];
			}
			return result;
		}

		public void AddDataItem(string name, string defaultValue, ushort maxLength)
		{
			lock (_manager)
			{
				if (!_items.Contains(name))
					_items.Add(name);
				_manager.Save();
			}
		}

		public void RemoveDataItem(string name)
		{
			lock (_manager)
			{
				_items.Remove(name);
				foreach (Hashtable row in _rows.Values)
					row.Remove(name);
				_manager.Save();
			}
		}

		/// <summary>Sets the row's values of the source's items (the row is made when new); other keys are ignored.</summary>
		public void SetData(string jobID, IDictionary data)
		{
			lock (_manager)
			{
				Hashtable row;
				if (!_rows.TryGetValue(jobID, out row))
					_rows[jobID] = row = new Hashtable();
				foreach (DictionaryEntry entry in data)
					if (_items.Contains((string)entry.Key))
						row[entry.Key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
				_manager.Save();
			}
		}

		public void Remove(string jobID)
		{
			lock (_manager)
			{
				_rows.Remove(jobID);
				_manager.Save();
			}
		}
	}
}
