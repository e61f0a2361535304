// Part of the service program stand-in: saves each configurable service's Configuration in the
// settings folder between runs (one XML file per service, written with the XmlSerializer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace ServiceHost
{
	public class ConfigurationEntry
	{
		[XmlAttribute]
		public string Key { get; set; }

		public object Value { get; set; }
	}

	static class ConfigurationStore
	{
		public static string Folder
		{
			get
			{
				string folder = Path.Combine(NGWEnvironment.SettingsPath, "ServiceHost");
				Directory.CreateDirectory(folder);
				return folder;
			}
		}

		public static void Load(string name, IConfigurable service)
		{
			string file = FileOf(name);
			Hashtable configuration = new Hashtable();
			if (File.Exists(file))
			{
				using (Stream stream = File.OpenRead(file))
					foreach (ConfigurationEntry entry in (ConfigurationEntry[])SerializerOf(service).Deserialize(stream))
						configuration[entry.Key] = entry.Value;
			}
			service.Configuration = configuration;
		}

		public static void Save(string name, IConfigurable service)
		{
			List<ConfigurationEntry> entries = new List<ConfigurationEntry>();
			foreach (DictionaryEntry entry in service.Configuration)
				entries.Add(new ConfigurationEntry { Key = (string)entry.Key, Value = entry.Value });
			using (Stream stream = File.Create(FileOf(name)))
				SerializerOf(service).Serialize(stream, entries.ToArray());
		}

		static string FileOf(string name)
		{
			return Path.Combine(Folder, name.Replace(' ', '_') + ".xml");
		}

		static XmlSerializer SerializerOf(IConfigurable service)
		{
			IXmlSerializerTypeProvider types = service as IXmlSerializerTypeProvider;
			return new XmlSerializer(typeof(ConfigurationEntry[]), types == null ? new Type[0] : new List<Type>(types.Types).ToArray());
		}
	}
}
