// Stand-in for the maker's service program, which is not to be had. It creates the system services
// that the plug-ins in its folder register, hands them a service container, keeps their
// configuration between runs, starts them in priority order, stops them in reverse, and lets a
// person drive them by typed commands on its console (see README, "ServiceHost.exe").
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Text;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	/// <summary>Marks a console command of the host: its name and argument usage.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	class CommandAttribute : Attribute
	{
		public CommandAttribute(string name, string usage)
		{
			Name = name;
			Usage = usage;
		}

		public string Name { get; private set; }

		public string Usage { get; private set; }
	}

	public partial class Host
	{
		readonly EventHub _events = new EventHub();
		readonly SystemServices _services = new SystemServices();
		readonly ServiceContainer _container = new ServiceContainer();
		readonly SystemProperties _properties;
		TextWriter _out = Console.Out;

		public Host()
		{
			_properties = new SystemProperties(_events);
			_container.AddService(typeof(IEventManager), _events);
			_container.AddService(typeof(IEventPublisher), _events);
			_container.AddService(typeof(IEventPostmaster), _events);
			_container.AddService(typeof(ISystemServiceContainer), _services);
			_container.AddService(typeof(ICoreConnectivityManagement), _services);
			_container.AddService(typeof(ITypeProvider), TypeProvider.Instance);
			_services.Add("SystemProperties", _properties);
			AddDataServices();
			_services.Add("Resource Repository Manager", new ResourceRepositories());
			AddJobServices();
			// what services and drivers report goes to the console, as to the service program's log
			_events.Subscribe(e => Console.WriteLine("{0}: {1}", ((ErrorOrWarningEvent)e).Message.Type, ((ErrorOrWarningEvent)e).Message.Message), typeof(ErrorOrWarningEvent));
		}

		public IServiceContainer Container
		{
			get { return _container; }
		}

		public ISystemServiceContainer Services
		{
			get { return _services; }
		}

		/// <summary>Waits until the events published so far have been delivered.</summary>
		public void FlushEvents()
		{
			_events.Flush();
		}

		/// <summary>Creates, initialises, configures and starts the system services.</summary>
		public void Start()
		{
			ConnectivityClient.Service = new CachedConnectivityService(_services);
			ConfigurationStore.Load("SystemProperties", _properties);
			foreach (string typeId in TypeProvider.Instance.GetTypeIds(typeof(ISystemService)))
			{
				ISystemService service = (ISystemService)TypeProvider.Instance.CreateInstance(typeId);
				_services.Add(service.Name, service);
			}
			foreach (ISystemService service in _services.Services)
			{
				ISystemServiceInit init = service as ISystemServiceInit;
				if (init != null)
					init.Initialize(_container);
				IConfigurable configurable = service as IConfigurable;
				if (configurable != null)
					ConfigurationStore.Load(service.Name, configurable);
			}
			_services.Start();
			OpenConnectivity();
		}

		/// <summary>Stops the services in reverse order and saves their configuration.</summary>
		public void Stop()
		{
			CloseConnectivity();
			_services.Stop();
			FlushEvents();
			ConfigurationStore.Save("SystemProperties", _properties);
			foreach (ISystemService service in _services.Services)
			{
				IConfigurable configurable = service as IConfigurable;
				if (configurable != null)
					ConfigurationStore.Save(service.Name, configurable);
			}
			// the service program ends here: the services let go of their devices and connections
			foreach (ISystemService service in _services.Services)
			{
				IDisposable disposable = service as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}
		}

		/// <summary>Runs one console command line; what it prints goes to output.</summary>
		public void Execute(string line, TextWriter output)
		{
			string[] words = Split(line);
			if (words.Length == 0)
				return;
			TextWriter previous = _out;
			_out = output;
			try
			{
				foreach (MethodInfo method in typeof(Host).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
				{
					CommandAttribute command = (CommandAttribute)Attribute.GetCustomAttribute(method, typeof(CommandAttribute));
					if (command == null || command.Name != words[0])
						continue;
					string[] args = new string[words.Length - 1];
					Array.Copy(words, 1, args, 0, args.Length);
					try
					{
						method.Invoke(this, new object[] { args });
					}
					catch (TargetInvocationException e)
					{
						if (e.InnerException is IndexOutOfRangeException)
							output.WriteLine("usage: {0} {1}", command.Name, command.Usage);
						else
							output.WriteLine("error: " + e.InnerException.Message);
					}
					return;
				}
				output.WriteLine("unknown command '{0}' (help lists the commands)", words[0]);
			}
			finally
			{
				_out = previous;
			}
		}

		/// <summary>Words separated by spaces; "double quotes" keep spaces in a word.</summary>
		static string[] Split(string line)
		{
			List<string> words = new List<string>();
			StringBuilder word = null;
			bool quoted = false;
			foreach (char c in line)
			{
				if (c == '"')
				{
					quoted = !quoted;
					word = word ?? new StringBuilder();
				}
				else if (c == ' ' && !quoted)
				{
					if (word != null)
						words.Add(word.ToString());
					word = null;
				}
				else
					(word = word ?? new StringBuilder()).Append(c);
			}
			if (word != null)
				words.Add(word.ToString());
			return words.ToArray();
		}

		[Command("help", "")]
		void Help(string[] args)
		{
			List<string> lines = new List<string>();
			foreach (MethodInfo method in typeof(Host).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
			{
				CommandAttribute command = (CommandAttribute)Attribute.GetCustomAttribute(method, typeof(CommandAttribute));
				if (command != null)
					lines.Add("  " + command.Name + " " + command.Usage);
			}
			lines.Sort(StringComparer.Ordinal);
			foreach (string line in lines)
				_out.WriteLine(line);
		}

		[Command("services", "")]
		void ListServices(string[] args)
		{
			foreach (ISystemService service in _services.Services)
				_out.WriteLine("{0} (priority {1})", service.Name, service.Priority);
		}

		[Command("property", "NAME [VALUE [bool|int|string]]   shows or sets a system property")]
		void Property(string[] args)
		{
			if (args.Length == 0)
			{
				foreach (string key in _properties.Keys)
					_out.WriteLine("{0} = {1}", key, _properties[key]);
				return;
			}
			if (args.Length > 1)
			{
				string type = args.Length > 2 ? args[2] : "string";
				object value = type == "bool" ? (object)bool.Parse(args[1]) : type == "int" ? (object)int.Parse(args[1]) : args[1];
				_properties[args[0]] = value;
			}
			_out.WriteLine("{0} = {1}", args[0], _properties[args[0]]);
		}

		static int Main(string[] args)
		{
			Host host = new Host();
			host.Start();
			Console.WriteLine("Service host started; type help for the commands, quit to stop.");
			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				host.Execute(line, Console.Out);
				host.FlushEvents();
			}
			host.Stop();
			Console.WriteLine("Service host stopped.");
			return 0;
		}
	}
}
