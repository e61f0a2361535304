// Stand-in for the service program's system service container (ICoreConnectivityManagement): the
// system services by name, started in priority order and stopped in reverse.
using System;
using System.Collections;
using System.Collections.Generic;
using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	class SystemServices : MarshalByRefObject, ICoreConnectivityManagement
	{
		readonly Dictionary<string, object> _byName = new Dictionary<string, object>();
		readonly List<ISystemService> _services = new List<ISystemService>();
		bool _running;

		public void Add(string name, object service)
		{
			lock (_byName)
			{
				_byName[name] = service;
				ISystemService systemService = service as ISystemService;
				if (systemService != null)
					_services.Add(systemService);
			}
		}

		public object GetService(string name)
		{
			lock (_byName)
			{
				object service;
				return _byName.TryGetValue(name, out service) ? service : null;
			}
		}

		public IEnumerable<ISystemService> Services
		{
			get
			{
				lock (_byName)
				{
					ISystemService[] ordered = _services.ToArray();
					Array.Sort(ordered, new SystemServiceComparer());
					return ordered;
				}
			}
		}

		public bool Start()
		{
			foreach (ISystemService service in Services)
			{
				ISystemServiceController controller = service as ISystemServiceController;
				if (controller != null)
					controller.Start();
			}
			_running = true;
			return true;
		}

		public bool Stop()
		{
			List<ISystemService> reverse = new List<ISystemService>(Services);
			reverse.Reverse();
			foreach (ISystemService service in reverse)
			{
				ISystemServiceController controller = service as ISystemServiceController;
				if (controller != null)
					controller.Stop();
			}
			_running = false;
			return true;
		}

		public bool IsRunning
		{
			get { return _running; }
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
