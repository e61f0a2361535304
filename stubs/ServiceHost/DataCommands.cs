// Part of the service program stand-in: adds the sign-in, data manager, log book and production table
// stand-ins to the host, and console commands to look at and change the data sources and log books.
using System;
using System.Collections;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	public partial class Host
	{
		SignIn _signIn;
		DataManager _dataManager;
		LogBookManager _logBooks;

		void AddDataServices()
		{
			_signIn = new SignIn();
			_dataManager = new DataManager();
			_logBooks = new LogBookManager(_events);
			_container.AddService(typeof(ICoreLogOn), _signIn);
			_services.Add("Data Manager", _dataManager);
			_services.Add("System LogBook Manager", _logBooks);
			_services.Add("ImportDatabase", new ImportDatabaseService(_dataManager));
		}

		[Command("data", "[SOURCE]   lists the data sources, or one source's items and rows")]
		void ShowData(string[] args)
		{
			if (args.Length == 0)
			{
				foreach (IRemoteDataSource source in _dataManager.Instances)
					_out.WriteLine("{0} ({1}): {2} items, {3} rows", source.Name, source.URI, source.DataItems.Length, source.GetAvailableJobIDs().Length);
				return;
			}
			IRemoteDataSource table = _dataManager.Lookup(args[0]);
			if (table == null)
				throw new ArgumentException("no data source " + args[0]);
			_out.WriteLine("items: {0}", string.Join(", ", table.DataItems));
			foreach (string id in table.GetAvailableJobIDs())
			{
				IDictionary row = table.GetData(id, table.DataItems);
				_out.Write("{0}:", id);
				foreach (string item in table.DataItems)
					_out.Write(" {0}={1}", item, row[item]);
				_out.WriteLine();
			}
		}

		[Command("data-set", "SOURCE JOBID ITEM=VALUE...   sets values of a row (made when new)")]
		void DataSet(string[] args)
		{
			IWritableRemoteDataSourceProvider table = (IWritableRemoteDataSourceProvider)_dataManager.Lookup(args[0]);
			Hashtable values = new Hashtable();
			for (int i = 2; i < args.Length; i++)
			{
				int equals = args[i].IndexOf('=');
				values[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
			}
			table.SetData(args[1], values);
			_out.WriteLine("{0} {1} set", args[0], args[1]);
		}

		[Command("logbook", "[BOOK]   lists the log books, or one book's records")]
		void ShowLogBook(string[] args)
		{
			if (args.Length == 0)
			{
				foreach (ISystemLogBook book in _logBooks.Instances)
					_out.WriteLine("{0} ({1}): events {2}", book.Name, book.Enabled ? "enabled" : "disabled", string.Join(", ", book.EventIDs));
				return;
			}
			ISystemLogReader reader = _logBooks.LookUp(args[0]).Reader;
			SystemLogBookRecord[] records;
			while ((records = reader.Read(50)).Length > 0)
				foreach (SystemLogBookRecord record in records)
					_out.WriteLine("{0:s} {1} {2}: {3}", record.DateTime, record.Operation, record.Target, record.Description);
		}
	}
}
