/*
 * Declares interfaces only, apart from PlugInInfo, the one type here with code. PlugInInfo is an
 * immutable, serializable record: its constructor fixes eight values and its properties only read
 * them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	public interface IConfigurable
	{
		IDictionary Configuration { get; set; }
	}

	//-------------------------------------------------------------------------
	public interface IPublisher
	{
		/// <summary>
		/// The caller chooses the culture on every call.
		/// </summary>
		string GetName(CultureInfo culture);
	}

	//-------------------------------------------------------------------------
	public interface IID
	{
		Guid ID { get; }
	}

	//-------------------------------------------------------------------------
	public interface IPlugIn : IID
	{
		string Name { get; }

		string URI { get; }
	}

	//-------------------------------------------------------------------------
	public interface IPlugInStatus
	{
	}

	//-------------------------------------------------------------------------
	public interface IPropertyContainer
	{
	}

	//-------------------------------------------------------------------------
	public interface IUserAccount
	{
	}

	//-------------------------------------------------------------------------
	public interface ISystemServiceContainer
	{
		object GetService(string name);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The system-wide named values of the service program ("SystemProperties").
	/// </summary>
	public interface ISystemProperties
	{
		/// <summary>
		/// The indexer and GetProperty both read by name; only GetProperty takes a required type
		/// and a value to fall back on.
		/// </summary>
		object this[string propertyName] { get; set; }

		object GetProperty(string propertyName, Type requiredType, object defaultValue);

		void Delete(string key);

		string[] Keys { get; }
	}

	//-------------------------------------------------------------------------
	public interface IResourceManager
	{
		string GetString(string resourceID, CultureInfo language);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A plug-in's name/value configuration.
	/// </summary>
	public interface IPlugInConfig
	{
		/// <summary>
		/// PropertyChangedEventArgs carries the name of the changed property in PropertyName.
		/// </summary>
		event EventHandler<PropertyChangedEventArgs> Changed;

		object GetProperty(string name, object defaultValue);

		void SetProperty(string name, object value);

		void RemoveProperty(string name);

		bool Contains(string keyName);

		/// <summary>
		/// Unlike GetProperty, it takes no default; the value comes back through the out parameter.
		/// </summary>
		bool TryGetValue(string name, out object val);

		void Clear();

		IDictionary CloneDictionary();
	}

	//-------------------------------------------------------------------------
	public interface IBasicManager<T>
	{
		int Count { get; }

		/// <summary>
		/// Instances hands back an array of T, while Count gives only the number.
		/// </summary>
		T[] Instances { get; }
	}

	//-------------------------------------------------------------------------
	public interface IBasicPlugInManager<T> : IBasicManager<T>
	{
	}

	//-------------------------------------------------------------------------
	public interface IPlugInInfoProvider
	{
		/// <summary>
		/// Takes the culture as a parameter, as IPublisher.GetName does.
		/// </summary>
		PlugInInfo[] GetInstalledPlugIns(CultureInfo cultureInfo);
	}

	//-------------------------------------------------------------------------
	public interface IPlugInFactoryProvider
	{
		string GetPlugInUIFactory(string uri);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Describes an installed plug-in (for devices: one device model of a driver factory).
	/// </summary>
	[Serializable]
	public class PlugInInfo
	{
		/// <summary>
		/// All fields are readonly, so a PlugInInfo cannot change after it is built.
		/// </summary>
		readonly string _company;
		readonly string _copyright;
		readonly string _version;
		readonly string _description;
		/// <summary>
		/// Icon and model info are typed as object; binary serialization of a PlugInInfo requires
		/// their runtime types to be serializable as well.
		/// </summary>
		readonly object _icon;
		readonly string _name;
		readonly string _typeId;
		readonly object _modelInfo;

		/// <summary>
		/// Values are stored as given with no checks; null is accepted for each.
		/// </summary>
		public PlugInInfo(string company, string copyright, string version, string description,
		                  object icon, string name, string typeId, object modelInfo)
		{
			_company = company;
			_copyright = copyright;
			_version = version;
			_description = description;
			_icon = icon;
			_name = name;
			_typeId = typeId;
			_modelInfo = modelInfo;
		}

		public string Company { get { return _company; } }

		public string Copyright { get { return _copyright; } }

		public string Version { get { return _version; } }

		public string Description { get { return _description; } }

		public object Icon { get { return _icon; } }

		public string Name { get { return _name; } }

		/// <summary>The type id that creates this plug-in, e.g. "Factory:Model".</summary>
		public string TypeId { get { return _typeId; } }

		public object ModelInfo { get { return _modelInfo; } }
	}

	//-------------------------------------------------------------------------
	public interface IDiagnosticService
	{
		/// <summary>
		/// A generic dictionary keyed by string, unlike the non-generic IDictionary used for
		/// configuration.
		/// </summary>
		IDictionary<string, object> Properties { get; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The product licence. The service program hands it over; there is none here.
	/// </summary>
	public interface ILicense
	{
		object GetFeature(string feature);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The service program as a remote client sees it.
	/// </summary>
	public interface IConnectivityService
	{
		void Close();

		/// <summary>
		/// Lookup here is by interface type, while ISystemServiceContainer looks up by name.
		/// </summary>
		object[] GetServices(Type interfaceType);

		bool IsConnected { get; }

		/// <summary>
		/// Both a culture and a UI culture are passed, the pair .NET keeps apart as CurrentCulture
		/// and CurrentUICulture.
		/// </summary>
		ISecurityToken LogIn(string user, string password, string appName, CultureInfo culture, CultureInfo uiCulture);

		/// <summary>
		/// Takes an ISecurityToken, the type LogIn returns.
		/// </summary>
		void LogOut(ISecurityToken token);

		/// <summary>
		/// System.Version, so versions compare field by field.
		/// </summary>
		Version Version { get; }
	}
}
