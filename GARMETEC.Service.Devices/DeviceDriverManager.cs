/*
 * Resolves device driver factories from type ids and uses them to list installed device models,
 * find UI factories and create drivers. Factories are created on first use and cached in a static
 * dictionary keyed by factory URI. A system property per factory decides whether the factory is
 * created directly or through an out-of-process factory. Driver creation parses the URI into a
 * factory id and a configuration, then calls the factory inside a LegacyLock scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GARMETEC.LocalisationServices;
using GARMETEC.NGC.StockVerbsCommands;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Devices.Nodes;

namespace GARMETEC.Service.Devices
{
	internal static class DeviceDriverManager
	{
		/// <summary>
		/// Shared by all callers and guarded by locking on itself in GetFactory. Nothing here
		/// removes entries, so each factory URI is resolved once per process.
		/// </summary>
		private static readonly IDictionary<string, IDeviceDriverFactory> _factories = 
			new Dictionary<string, IDeviceDriverFactory>();

		/// <summary>
		/// Does not need to be locked, only called in a locked context
		/// </summary>
		public static string GetPlugInUIFactory(ITypeProvider tp, string uri)
		{
			TypeIdToken token = TypeIdParser.ParseToken(uri);
			IDeviceDriverFactory pf = GetFactory(token.FactoryId);

			// A factory that supplies its own UI factory type id takes precedence. Otherwise the
			// generic plug-in lookup decides.
			IPlugInUIFactoryProvider uiProvider = pf as IPlugInUIFactoryProvider;
			if (uiProvider != null)
			{
				return uiProvider.UIFactoryTypeId;
			}
			return PlugInFactoryProvider.GetPlugInUIFactory(tp, uri);
		}

		public static PlugInInfo[] GetInstalledDeviceModels(CultureInfo cultureInfo)
		{
			using (CultureChanger cg = new CultureChanger(cultureInfo))
			{
				ArrayList modelsList = new ArrayList();
				
				string[] driverFactories = TypeProvider.Instance.GetTypeIds(typeof(IDeviceDriverFactory));
					
				foreach(string factoryTypeId in driverFactories)
				{
					// Failures are caught at two levels. A factory that fails to load or enumerate
					// skips all its models, while a model that fails to convert skips only itself.
					try
					{
						IDeviceDriverFactory pf = GetFactory(factoryTypeId);
						if (pf == null)
							continue;

						foreach(GARMETEC.Service.Devices.Interfaces.DeviceDriverInfo plugInDesc in pf.GetSupportedDevices())
						{
							try
							{
								Api.Devices.DeviceModelInfo modelInfo = new Api.Devices.DeviceModelInfo(
									plugInDesc.Category, plugInDesc.SharingProtocols,
									plugInDesc.RequiresConnection, plugInDesc.SupportsImageDesign,
									plugInDesc.Browsable, plugInDesc.SupportsUploadingItfs);

								modelInfo.SetConnectionURIs(plugInDesc.ConnectionURIs);

								// Combines the factory type id with the driver's model info into
								// the type id under which this model is listed.
								string typeId = TypeIdBuilder.Build(factoryTypeId, plugInDesc.ModelInfo);

								PlugInInfo piInfo = new PlugInInfo(
									plugInDesc.Company, plugInDesc.Copyright, plugInDesc.Version,
									plugInDesc.Description, plugInDesc.Icon, plugInDesc.Name, typeId, modelInfo);
							
								modelsList.Add(piInfo);
							}
							catch (Exception)
							{
								// problem with plugin try to continue with next one in list
								continue;
							}
						}
					}			
					catch(Exception) 
					{
						// problem with plugin try to continue with next one in list
						continue;
					}
				}
				// Yields an empty array, not null, when no factory supplies a model.
				return modelsList.ToArray(typeof(GARMETEC.Service.Api.PlugInInfo)) as GARMETEC.Service.Api.PlugInInfo[];
			}
		}

		public static IDeviceDriver CreateDriver(string uri)
		{
			try
			{
				TypeIdToken token = TypeIdParser.ParseToken(uri);

				IDeviceDriverFactory pf = GetFactory(token.FactoryId);

				// Only the Create call is inside the lock. Factories not marked thread safe share
				// one global monitor, so at most one such Create runs at a time across all of
				// them.
				using (LegacyLock.Lock(pf))
				{
					return pf.Create(token.Configuration);
				}
			}
			catch(Exception)
			{
				throw;
			}
		}

		private static IDeviceDriverFactory GetFactory(string factoryURI)
		{
			IDeviceDriverFactory driverFactory;

			lock (_factories)
			{
				if (!_factories.TryGetValue(factoryURI, out driverFactory))
				{
					// The in-process or out-of-process choice is made only when the factory is
					// first created. Later changes to the property do not affect a factory already
					// in the cache.
					if (IsOutOfProcess(factoryURI))
					{
						driverFactory = TypeProvider.CreateInstance<IDeviceDriverFactory>(
							"OopDriverFactory", factoryURI );
					}
					else
					{
						driverFactory = TypeProvider.CreateInstance<IDeviceDriverFactory>(factoryURI);
					}
					_factories[factoryURI] = driverFactory;
				}
			}
			return driverFactory;
		}

		private static bool IsOutOfProcess(string factoryUri)
		{
			// Without the connectivity service or its system properties, the factory is created in
			// process.
			if (ConnectivityClient.Service == null)
				return false;

			ISystemProperties systemProperties = ConnectivityClient.Service.SystemProperties;

			if (systemProperties == null)
				return false;

			string propertyName = "OutOfProcess_" + factoryUri;

			object boolValue = systemProperties.GetProperty(propertyName, typeof(Boolean), null);
			if (boolValue == null)
			{
				// A missing property is written back as false, so it exists with that value from
				// then on and the factory runs in process.
				systemProperties[propertyName] = false;
				return false;
			}
			return (bool) boolValue;
		}
	}
}
