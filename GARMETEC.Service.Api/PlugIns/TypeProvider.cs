using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GARMETEC.PlugIns.Attributes;

namespace GARMETEC.PlugIns
{
	//-------------------------------------------------------------------------
	public interface ITypeProvider
	{
		object CreateInstance(string typeId);

		string[] GetTypeIds(Type type);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The plug-in registry: type ids declared with [assembly: PlugIn(...)] by the assemblies in the
	/// program's folder, loaded on first use.
	/// </summary>
	public class TypeProvider : MarshalByRefObject, ITypeProvider
	{
		static TypeProvider _instance;
		readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

		TypeProvider(string folder)
		{
			foreach (string file in Directory.GetFiles(folder))
			{
				string extension = Path.GetExtension(file).ToLowerInvariant();
				if (extension != ".dll" && extension != ".exe")
					continue;
				try
				{
					Register(Assembly.LoadFrom(file));
				}
				catch (Exception)
				{
					// not a managed assembly, or one that cannot load here: it holds no plug-ins
				}
			}
		}

		public static TypeProvider Instance
		{
			get
			{
				lock (typeof(TypeProvider))
				{
					if (_instance == null)
						_instance = new TypeProvider(AppDomain.CurrentDomain.BaseDirectory);
					return _instance;
				}
			}
		}

		/// <summary>
		/// Creates the plug-in of the type id with the constructor that takes the arguments.
		/// </summary>
		public static T CreateInstance<T>(string typeId, params object[] ctorArgs)
		{
			Type type = Instance.GetType(typeId);
			return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ctorArgs, null);
		}

		public object CreateInstance(string typeId)
		{
			return CreateInstance<object>(typeId);
		}

		/// <summary>The type ids whose types implement or derive from the type.</summary>
		public string[] GetTypeIds(Type type)
		{
			List<string> ids = new List<string>();
			lock (_types)
			{
				foreach (KeyValuePair<string, Type> entry in _types)
					if (type.IsAssignableFrom(entry.Value))
						ids.Add(entry.Key);
			}
			ids.Sort(StringComparer.Ordinal);
			return ids.ToArray();
		}

		/// <summary>Adds the plug-ins an assembly declares.</summary>
		public void Register(Assembly assembly)
		{
			foreach (PlugInAttribute plugIn in assembly.GetCustomAttributes(typeof(PlugInAttribute), false))
			{
				lock (_types)
					_types[plugIn.TypeId] = plugIn.Type;
			}
		}

		Type GetType(string typeId)
		{
			Type type;
			lock (_types)
			{
				if (!_types.TryGetValue(typeId, out type))
					throw new TypeLoadException("No plug-in is registered for type id '" + typeId + "'.");
			}
			return type;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A plug-in that names the type id of its user interface factory.
	/// </summary>
	public interface IPlugInUIFactoryProvider
	{
		string UIFactoryTypeId { get; }
	}

	//-------------------------------------------------------------------------
	public static class PlugInFactoryProvider
	{
		/// <summary>
		/// The UI factory type id of the plug-in a type id names: what its factory says, else null.
		/// </summary>
		public static string GetPlugInUIFactory(ITypeProvider tp, string uri)
		{
			TypeIdToken token = TypeIdParser.ParseToken(uri);
			IPlugInUIFactoryProvider provider = tp.CreateInstance(token.FactoryId) as IPlugInUIFactoryProvider;
			return provider == null ? null : provider.UIFactoryTypeId;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// One type id: the factory (plug-in) id and the configuration handed to it.
	/// </summary>
	[Serializable]
	public class TypeIdToken
	{
		readonly string _factoryId;
		readonly string _configuration;

		public TypeIdToken(string factoryId, string configuration)
		{
			_factoryId = factoryId;
			_configuration = configuration;
		}

		public string FactoryId { get { return _factoryId; } }

		public string Configuration { get { return _configuration; } }
	}

	//-------------------------------------------------------------------------
	public class TypeIdTokenCollection
	{
		readonly List<TypeIdToken> _tokens;

		public TypeIdTokenCollection(List<TypeIdToken> tokens)
		{
			_tokens = tokens;
		}

		public int Count { get { return _tokens.Count; } }

		public TypeIdToken this[int index] { get { return _tokens[index]; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Type ids are "FactoryId" or "FactoryId:configuration"; a chain of them is joined by ';', the
	/// outermost first (for example "DisabledConnection;Tcp:127.0.0.1:9100").
	/// </summary>
	public static class TypeIdParser
	{
		public const char CHAIN_SEPARATOR = ';';
		public const char CONFIGURATION_SEPARATOR = ':';

		/// <summary>The first type id of the chain, its configuration being the rest of the chain.</summary>
		public static TypeIdToken ParseToken(string typeId)
		{
			if (string.IsNullOrEmpty(typeId))
				throw new FormatException("A type id cannot be empty.");
			int chain = typeId.IndexOf(CHAIN_SEPARATOR);
			if (chain >= 0)
				return new TypeIdToken(typeId.Substring(0, chain), typeId.Substring(chain + 1));
			int separator = typeId.IndexOf(CONFIGURATION_SEPARATOR);
			if (separator < 0)
				return new TypeIdToken(typeId, string.Empty);
			return new TypeIdToken(typeId.Substring(0, separator), typeId.Substring(separator + 1));
		}

		public static TypeIdTokenCollection Parse(string typeIds)
		{
			List<TypeIdToken> tokens = new List<TypeIdToken>();
			foreach (string typeId in typeIds.Split(CHAIN_SEPARATOR))
				tokens.Add(ParseToken(typeId));
			return new TypeIdTokenCollection(tokens);
		}
	}

	//-------------------------------------------------------------------------
	public static class TypeIdBuilder
	{
		public static string Build(string factoryId, string configuration)
		{
			if (string.IsNullOrEmpty(configuration))
				return factoryId;
			return factoryId + TypeIdParser.CONFIGURATION_SEPARATOR + configuration;
		}
	}
}

namespace GARMETEC.PlugIns.Attributes
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Registers a plug-in type of the assembly under a type id.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class PlugInAttribute : Attribute
	{
		readonly string _typeId;
		readonly Type _type;

		public PlugInAttribute(string typeId, Type type)
		{
			_typeId = typeId;
			_type = type;
		}

		public string TypeId { get { return _typeId; } }

		public Type Type { get { return _type; } }
	}
}
