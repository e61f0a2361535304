// Stand-in for the service program's production table import/export ("ImportDatabase"; the maker's is not
// to be had), over the production tables of the data manager stand-in. Its file format is its own, plain
// text: for each table a line "[name]", a line of column names (the first names the row key), then one
// row a line; fields are separated by tabs, blank lines are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Data.ProductionTables;

namespace ServiceHost
{
	class ImportDatabaseService : MarshalByRefObject, IImportDatabaseService
	{
		const string KEY_COLUMN = "JobID";

		readonly DataManager _data;

		public ImportDatabaseService(DataManager data)
		{
			_data = data;
		}

		public byte[] ExportSchema()
		{
			StringBuilder text = new StringBuilder();
			foreach (IRemoteDataSource table in Tables)
			{
				string[] columns = table.DataItems;
				text.Append('[').Append(table.Name).Append("]\n");
				text.Append(KEY_COLUMN).Append('\t').Append(string.Join("\t", columns)).Append('\n');
				foreach (string id in table.GetAvailableJobIDs())
				{
					IDictionary row = table.GetData(id, columns);
					text.Append(id).Append('\t').Append(string.Join("\t", columns.Select(c => (string)row[c]))).Append('\n');
				}
				text.Append('\n');
			}
			return new UTF8Encoding(false).GetBytes(text.ToString());
		}

		/// <summary>
		/// Applies the file's tables under the mode; one message per table and per problem found.
		/// </summary>
		public ICmdMsg[] Import(byte[] file, CommitMode mode)
		{
			List<ICmdMsg> messages = new List<ICmdMsg>();
			string[] lines = new StreamReader(new MemoryStream(file ?? new byte[0]), Encoding.UTF8).ReadToEnd().Split('\n');
			IRemoteDataSource table = null;
			string name = null;
			string[] header = null;
			List<string[]> rows = new List<string[]>();
			for (int i = 0; i <= lines.Length; i++)
			{
				string line = i < lines.Length ? lines[i].TrimEnd('\r') : null;
				if (line != null && line.Trim().Length == 0)
					continue;
				bool start = line != null && line.StartsWith("[") && line.EndsWith("]");
				if (line == null || start)
				{
					if (table != null)
						messages.Add(header != null ? Apply(table, header, rows, mode) : Error("Table '{0}': no line of column names; skipped.", name));
					if (line == null)
						break;
					name = line.Substring(1, line.Length - 2);
					table = Tables.FirstOrDefault(t => t.Name == name);
					header = null;
					rows.Clear();
					if (table == null)
						messages.Add(Error("Unknown table '{0}': skipped.", name));
				}
				else if (name == null)
				{
					messages.Add(Error("Line {0}: the file is not a production table export (a table starts with a line \"[name]\").", i + 1));
					return messages.ToArray();
				}
				else if (table == null)
				{
					// the lines of an unknown table
				}
				else if (header == null)
				{
					header = line.Split('\t');
					for (int c = 1; c < header.Length; c++)
						if (Array.IndexOf(table.DataItems, header[c]) < 0)
							messages.Add(Error("Table '{0}': unknown column '{1}' ignored.", name, header[c]));
				}
				else if (line.Split('\t').Length != header.Length)
					messages.Add(Error("Table '{0}', line {1}: {2} fields where the header has {3}; the row is skipped.", name, i + 1, line.Split('\t').Length, header.Length));
				else
					rows.Add(line.Split('\t'));
			}
			if (name == null)
				messages.Add(Error("The file holds no production tables."));
			return messages.ToArray();
		}

		IEnumerable<IRemoteDataSource> Tables
		{
			get { return _data.Instances.Cast<IRemoteDataSource>().Where(s => s.URI == DataManager.PRODUCTION_TABLE); }
		}

		/// <summary>Replace empties the table first; Merge replaces only the rows with the file's keys.</summary>
		static ICmdMsg Apply(IRemoteDataSource table, string[] header, List<string[]> rows, CommitMode mode)
		{
			IWritableRemoteDataSourceProvider writable = (IWritableRemoteDataSourceProvider)table;
			string[] ids = mode == CommitMode.Replace ? table.GetAvailableJobIDs() : rows.Select(r => r[0]).ToArray();
			foreach (string id in ids)
				writable.Remove(id);
			foreach (string[] row in rows)
			{
				Hashtable values = new Hashtable();
				for (int c = 1; c < header.Length; c++)
					values[header[c]] = row[c];
				writable.SetData(row[0], values);
			}
			return CmdMsg.Info(string.Format("Table '{0}': {1} rows imported ({2}).", table.Name, rows.Count, mode));
		}

		static CmdMsg Error(string format, params object[] args)
		{
			return new CmdMsg(CmdMsgType.Error, string.Format(format, args));
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
