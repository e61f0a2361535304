// Stand-in for the service program's system log book manager ("System LogBook Manager"; the maker's is
// not to be had): log books that record the events whose ids they list, while enabled, and that a
// restore can refill (IRestoreSystemLogBook). They are kept in LogBooks.xml in the host's settings
// folder; when it is missing there is one book, "System", for errors and warnings and system property changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace ServiceHost
{
	class LogBookManager : SavedList<LogBook>, ISystemLogBookManager
	{
		const string SAMPLE = "<LogBooks><LogBook Name='System' Enabled='true'><EventId>ErrorOrWarning</EventId><EventId>SystemProperties</EventId></LogBook></LogBooks>";

		public LogBookManager(IEventManager events)
			: base("LogBooks.xml", SAMPLE)
		{
			events.Subscribe(OnEvent, typeof(IEvent));
		}

		/// <summary>The book of that name, or null.</summary>
		public ISystemLogBook LookUp(string name)
		{
			return Items.Find(delegate(LogBook book) { return book.Name == name; });
		}

		protected override LogBook Read(XElement element)
		{
			return new LogBook(this, element);
		}

		protected override XElement Write(LogBook book)
		{
			return book.ToXml();
		}

		void OnEvent(IEvent evt)
		{
			foreach (LogBook book in Items)
				if (book.Enabled && Array.IndexOf(book.EventIDs, evt.DefaultEventID) >= 0)
					book.Add(RecordOf(evt));
		}

		/// <summary>The event as a record: its id, what raised it and its message.</summary>
		static SystemLogBookRecord RecordOf(IEvent evt)
		{
			string target = null;
			string description = evt.GetType().Name;
			LocalErrorOrWarningEvent local = evt as LocalErrorOrWarningEvent;
			ErrorOrWarningEvent error = evt as ErrorOrWarningEvent;
			SystemPropertyChangedEvent properties = evt as SystemPropertyChangedEvent;
			if (local != null)
			{
				target = local.SourceName;
				description = local.Message.Message;
			}
			else if (error != null)
			{
				target = error.SourceName;
				description = error.Message.Message;
			}
			else if (properties != null)
				description = string.Join(", ", properties.Properties.Select(p => p.Name + " = " + p.NewValue));
			EventBase source = evt as EventBase;
			if (target == null && source != null && source.Source != null)
				target = source.Source.GetName(CultureInfo.InvariantCulture);
			return new SystemLogBookRecord(DateTime.Now, string.Empty, string.Empty, evt.DefaultEventID, target ?? string.Empty,
			                               description, string.Empty, string.Empty);
		}
	}

	class LogBook : ISystemLogBook, IRestoreSystemLogBook
	{
		readonly LogBookManager _manager;
		readonly string _name;
		bool _enabled;
		string[] _eventIDs;
		readonly List<SystemLogBookRecord> _records = new List<SystemLogBookRecord>();

		public LogBook(LogBookManager manager, XElement xml)
		{
			_manager = manager;
			_name = (string)xml.Attribute("Name");
			_enabled = (bool)xml.Attribute("Enabled");
			_eventIDs = xml.Elements("EventId").Select(e => e.Value).ToArray();
			foreach (XElement r in xml.Elements("Record"))
				_records.Add(new SystemLogBookRecord((DateTime)r.Attribute("DateTime"), (string)r.Attribute("Username"),
					(string)r.Attribute("AccountId"), (string)r.Attribute("Operation"), (string)r.Attribute("Target"),
					(string)r.Attribute("Description"), (string)r.Attribute("CustomViewerUri"), (string)r.Attribute("CustomDetails")));
		}

		public XElement ToXml()
		{
			return new XElement("LogBook", new XAttribute("Name", _name), new XAttribute("Enabled", _enabled),
				_eventIDs.Select(id => new XElement("EventId", id)),
				_records.Select(r => new XElement("Record", new XAttribute("DateTime", r.DateTime),
					new XAttribute("Username", r.Username ?? string.Empty), new XAttribute("AccountId", r.AccountID ?? string.Empty),
					new XAttribute("Operation", r.Operation ?? string.Empty), new XAttribute("Target", r.Target ?? string.Empty),
					new XAttribute("Description", r.Description ?? string.Empty),
					new XAttribute("CustomViewerUri", r.CustomViewerURI ?? string.Empty),
					new XAttribute("CustomDetails", r.CustomDetails ?? string.Empty))));
		}

		public string Name
		{
			get { return _name; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				lock (_manager)
				{
					_enabled = value;
					_manager.Save();
				}
			}
		}

		public string[] EventIDs
		{
			get { return (string[])_eventIDs.Clone(); }
			set
			{
				lock (_manager)
				{
					_eventIDs = (string[])value.Clone();
					_manager.Save();
				}
			}
		}

		/// <summary>A cursor over the records as they are now, oldest first.</summary>
		public ISystemLogReader Reader
		{
			get
			{
				lock (_manager)
					return new Cursor(_records.ToArray());
			}
		}

		public void Add(SystemLogBookRecord record)
		{
			lock (_manager)
			{
				_records.Add(record);
				_manager.Save();
			}
		}

		public void Clear()
		{
			lock (_manager)
			{
				_records.Clear();
				_manager.Save();
			}
		}

		class Cursor : ISystemLogReader
		{
			readonly SystemLogBookRecord[] _records;
			int _next;

			public Cursor(SystemLogBookRecord[] records)
			{
				_records = records;
			}

			public SystemLogBookRecord[] Read(int max)
			{
				SystemLogBookRecord[] batch = _records.Skip(_next).Take(max).ToArray();
				_next += batch.Length;
				return batch;
			}
		}
	}
}
