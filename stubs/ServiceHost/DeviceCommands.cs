// Part of the service program stand-in: console commands that drive the Devices service (GARMETEC.Service.Devices)
// through its public interfaces ("Node Manager" in the system service container), as a client of the
// service program would: add, list, show, rename and remove devices, run their verbs, list models.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;

namespace ServiceHost
{
	public partial class Host
	{
		const int COMMAND_TIMEOUT_MILLIS = 30000;

		INodeManager NodeManager
		{
			get { return (INodeManager)_services.GetService("Node Manager"); }
		}

		INode Device(string name)
		{
			INode node = NodeManager.LookUp(name);
			if (node == null)
				throw new ArgumentException("No device is named '" + name + "'.");
			return node;
		}

		[Command("devices", "   lists the devices: name, id, driver, connection")]
		void ListDevices(string[] args)
		{
			foreach (NodeSnapshot snapshot in NodeManager.GetAllSnapshots(NodeSnapshotHint.Normal))
				_out.WriteLine("{0}  {1}  {2}  {3}", snapshot.Name, snapshot.ID, snapshot.URI, snapshot.ConnectionURI);
		}

		[Command("add", "NAME DRIVER CONNECTION   adds a device, e.g. add P1 StandInPrinter:Model1 Tcp:127.0.0.1:9100")]
		void AddDevice(string[] args)
		{
			INode node = NodeManager.Create(args[0], args[1], args[2], new Hashtable());
			_out.WriteLine("added {0} ({1}) {2}", node.Name, node.ID, node.URI);
		}

		[Command("remove", "NAME   removes a device once its pending commands have run")]
		void RemoveDevice(string[] args)
		{
			INode node = Device(args[0]);
			Await<NetworkChangedEvent>(e => e.Node == node && e.Hint == NetworkChangedEvent.ChangeHint.Remove,
				() => NodeManager.Remove(node));
			_out.WriteLine("removed {0}", args[0]);
		}

		[Command("rename", "NAME NEWNAME   renames a device")]
		void RenameDevice(string[] args)
		{
			((PlugIn<INode>)Device(args[0])).Name = args[1];
		}

		[Command("show", "NAME   a device's properties (extended snapshot)")]
		void ShowDevice(string[] args)
		{
			INode node = Device(args[0]);
			NodeSnapshot snapshot = NodeManager.GetSnapshot(node, NodeSnapshotHint.Extended);
			_out.WriteLine("{0}  {1}  {2}  {3}{4}", snapshot.Name, snapshot.ID, snapshot.URI, snapshot.ConnectionURI,
				node.Enabled ? string.Empty : "  (disabled)");
			WriteDictionary(snapshot.Properties);
		}

		[Command("verbs", "NAME   a device's verbs")]
		void ListVerbs(string[] args)
		{
			foreach (IVerb verb in Device(args[0]).Verbs)
				_out.WriteLine(verb.Name);
		}

		[Command("verb", "NAME VERB [ARG...]   runs a verb: SelectJob JOB[=IMAGEFILE], SelectMultipleJobs JOB[=IMAGEFILE]..., SetConfig KEY=VALUE..., GetConfig, Poll")]
		void RunVerb(string[] args)
		{
			IVerb verb = Device(args[0]).Verbs.Get(args[1]);
			if (verb == null)
				throw new ArgumentException("The device has no verb " + args[1] + ".");
			ICommand command = verb.CreateCommand();
			string[] values = new string[args.Length - 2];
			Array.Copy(args, 2, values, 0, values.Length);
			SetArguments(command.Args, values);

			TextWriter output = _out;
			bool queued = false;
			CmdStatus status = null;
			object result = null;
			ManualResetEvent done = new ManualResetEvent(false);
			ManualResetEvent completed = new ManualResetEvent(false);
			((ICommandExecute)command.Args).Complete += delegate(object sender, CommandCompleteEventArgs e)
			{
				status = status ?? e.Status;
				done.Set();
			};
			EventDelegate print = delegate(IEvent e)
			{
				output.WriteLine("  {0}", e.GetType().Name);
				queued = true;
				CommandCompletedEvent end = e as CommandCompletedEvent;
				if (end == null)
					return;
				status = end.Status;
				result = end.Result;
				completed.Set();
			};
			_events.Subscribe(print, typeof(CommandEvent), command);
			try
			{
				command.Submit();
				FlushEvents();
				// a command that reached a queue ends with its completed event; one without a queue fails at once
				if (!(queued ? completed : done).WaitOne(COMMAND_TIMEOUT_MILLIS))
					throw new TimeoutException("The command did not complete.");
			}
			finally
			{
				_events.Unsubscribe(print, typeof(CommandEvent), command);
			}
			_out.WriteLine("{0} {1}", args[1], status);
			WriteDictionary(result as IDictionary);
		}

		[Command("models", "   the installed device models, from every driver factory")]
		void ListModels(string[] args)
		{
			foreach (PlugInInfo model in NodeManager.GetInstalledPlugIns(CultureInfo.CurrentUICulture))
				_out.WriteLine("{0}  {1}  {2}", model.TypeId, model.Name, model.Description);
		}

		static void SetArguments(object command, string[] values)
		{
			IDownloadJobCommand job = command as IDownloadJobCommand;
			if (job != null && values.Length > 0)
				job.Job = Job(values[0]);
			IMultipleDownloadJobCommand jobs = command as IMultipleDownloadJobCommand;
			if (jobs != null)
				jobs.Jobs = Array.ConvertAll(values, Job);
			IConfigurable configurable = command as IConfigurable;
			if (configurable != null)
			{
				Hashtable configuration = new Hashtable();
				foreach (string value in values)
				{
					int equals = value.IndexOf('=');
					configuration[value.Substring(0, equals)] = value.Substring(equals + 1);
				}
				configurable.Configuration = configuration;
			}
		}

		/// <summary>JOB or JOB=IMAGEFILE: a job and its image (the file's XML; without one, an image without fields).</summary>
		static IMachineSpecificJob Job(string value)
		{
			string[] job = value.Split(new[] { '=' }, 2);
			string image = job.Length > 1 ? File.ReadAllText(job[1]) : "<Image Version=\"1\"><Fields /></Image>";
			return new MachineSpecificJob(new JobInstance { Name = job[0], Image = image });
		}

		void WriteDictionary(IDictionary values)
		{
			if (values == null)
				return;
			List<string> keys = new List<string>();
			foreach (object key in values.Keys)
				keys.Add(key.ToString());
			keys.Sort(StringComparer.Ordinal);
			foreach (string key in keys)
				_out.WriteLine("  {0} = {1}", key, values[key]);
		}

		/// <summary>Runs the action and waits until an event of type T that matches has been delivered.</summary>
		T Await<T>(Predicate<T> match, Action action) where T : class, IEvent
		{
			T found = null;
			ManualResetEvent done = new ManualResetEvent(false);
			EventDelegate handler = delegate(IEvent e)
			{
				T candidate = e as T;
				if (candidate != null && found == null && match(candidate))
				{
					found = candidate;
					done.Set();
				}
			};
			_events.Subscribe(handler, typeof(T));
			try
			{
				action();
				if (!done.WaitOne(COMMAND_TIMEOUT_MILLIS))
					throw new TimeoutException("No " + typeof(T).Name + " came.");
			}
			finally
			{
				_events.Unsubscribe(handler, typeof(T));
			}
			return found;
		}
	}
}
