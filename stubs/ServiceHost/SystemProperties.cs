// Stand-in for the service program's system properties service ("SystemProperties"): named values,
// saved between runs, each change published as a SystemPropertyChangedEvent.
using System;
using System.Collections;
using System.Globalization;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

namespace ServiceHost
{
	class SystemProperties : MarshalByRefObject, ISystemProperties, IConfigurable, IPublisher
	{
		readonly Hashtable _values = new Hashtable();
		readonly IEventPublisher _events;

		public SystemProperties(IEventPublisher events)
		{
			_events = events;
		}

		public object this[string propertyName]
		{
			get
			{
				lock (_values)
					return _values[propertyName];
			}
			set
			{
				object old;
				lock (_values)
				{
					old = _values[propertyName];
					_values[propertyName] = value;
				}
				if (!Equals(old, value))
					_events.Publish(new SystemPropertyChangedEvent(this, new[] { new ChangedProperty(propertyName, old, value) }));
			}
		}

		public object GetProperty(string propertyName, Type requiredType, object defaultValue)
		{
			object value = this[propertyName];
			return value != null && requiredType.IsInstanceOfType(value) ? value : defaultValue;
		}

		public void Delete(string key)
		{
			object old;
			lock (_values)
			{
				if (!_values.ContainsKey(key))
					return;
				old = _values[key];
				_values.Remove(key);
			}
			ChangedProperty change = new ChangedProperty(key, old, null);
			change.IsRemoved = true;
			_events.Publish(new SystemPropertyChangedEvent(this, new[] { change }));
		}

		public string[] Keys
		{
			get
			{
				lock (_values)
				{
					string[] keys = new string[_values.Count];
					_values.Keys.CopyTo(keys, 0);
					Array.Sort(keys, StringComparer.Ordinal);
					return keys;
				}
			}
		}

		public IDictionary Configuration
		{
			get
			{
				lock (_values)
					return new Hashtable(_values);
			}
			set
			{
				lock (_values)
				{
					_values.Clear();
					foreach (DictionaryEntry entry in value)
						_values[entry.Key] = entry.Value;
				}
			}
		}

		public string GetName(CultureInfo ci)
		{
			return "System Properties";
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
