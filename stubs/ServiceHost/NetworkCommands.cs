// Part of the service program stand-in: console commands for the Devices service's groups
// ("Group Manager"), connection transactions ("Connection Transaction Creator"), the node id
// diagnostics ("Node Id Diagnostic Service"), and a watch that prints the events as they come.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

namespace ServiceHost
{
	public partial class Host
	{
		EventDelegate _watch;

		IGroupManager GroupManager
		{
			get { return (IGroupManager)_services.GetService("Group Manager"); }
		}

		IGroup Group(string name)
		{
			IGroup group = GroupManager.LookUp(name);
			if (group == null)
				throw new ArgumentException("No group is named '" + name + "'.");
			return group;
		}

		[Command("groups", "   lists the groups and their devices")]
		void ListGroups(string[] args)
		{
			foreach (IGroup group in GroupManager.Groups)
				_out.WriteLine("{0}: {1}", group.Name, string.Join(", ", Array.ConvertAll(group.Nodes, n => n.Name)));
		}

		[Command("group-create", "GROUP   creates a group")]
		void CreateGroup(string[] args)
		{
			GroupManager.Create(args[0]);
		}

		[Command("group-delete", "GROUP   removes a group")]
		void DeleteGroup(string[] args)
		{
			GroupManager.Remove(Group(args[0]));
		}

		[Command("group-rename", "GROUP NEWNAME   renames a group")]
		void RenameGroup(string[] args)
		{
			Group(args[0]).Name = args[1];
		}

		[Command("group-add", "GROUP DEVICE...   adds devices to a group")]
		void AddToGroup(string[] args)
		{
			IGroup group = Group(args[0]);
			for (int i = 1; i < args.Length; i++)
				group.Add(Device(args[i]));
		}

		[Command("group-remove", "GROUP DEVICE...   takes devices out of a group")]
		void RemoveFromGroup(string[] args)
		{
			IGroup group = Group(args[0]);
			for (int i = 1; i < args.Length; i++)
				group.Remove(Device(args[i]));
		}

		[Command("disable", "DEVICE...   disables the devices' connections (one transaction)")]
		void Disable(string[] args)
		{
			Transaction(Array.ConvertAll(args, name => "disable " + name));
		}

		[Command("enable", "DEVICE   enables a device's connection")]
		void Enable(string[] args)
		{
			Transaction(new[] { "enable " + args[0] });
		}

		[Command("connect", "DEVICE CONNECTION   gives a device another connection URI")]
		void Connect(string[] args)
		{
			Transaction(new[] { "connect " + args[0] + " " + args[1] });
		}

		[Command("transaction", "\"STEP\"...   steps in order: \"disable DEVICE\", \"enable DEVICE\", \"connect DEVICE CONNECTION\"")]
		void Transaction(string[] steps)
		{
			if (steps.Length == 0)
				throw new IndexOutOfRangeException();
			// the creator's Create(EventHandler) is the one that reports completion; it is internal to
			// GARMETEC.Service.Devices (its "client side" version), so the stand-in program reaches it by reflection
			object creator = _services.GetService("Connection Transaction Creator");
			ManualResetEvent done = new ManualResetEvent(false);
			IConnectionTransaction transaction = (IConnectionTransaction)creator.GetType().GetMethod("Create",
				BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EventHandler) }, null)
				.Invoke(creator, new object[] { new EventHandler((sender, e) => done.Set()) });
			foreach (string step in steps)
			{
				string[] words = step.Split(' ');
				if (words[0] == "disable")
					transaction.Disable(new[] { Device(words[1]) });
				else if (words[0] == "enable")
					transaction.Enable(Device(words[1]));
				else if (words[0] == "connect")
					transaction.SetConnection(Device(words[1]), words[2]);
				else
					throw new ArgumentException("Unknown step '" + step + "'.");
			}
			transaction.Commit();
			if (!done.WaitOne(COMMAND_TIMEOUT_MILLIS))
				throw new TimeoutException("The transaction did not complete.");
			_out.WriteLine("transaction complete");
		}

		[Command("diagnostics", "   the node id diagnostic service: each device's name and id")]
		void Diagnostics(string[] args)
		{
			IDiagnosticService diagnostics = (IDiagnosticService)_services.GetService("Node Id Diagnostic Service");
			foreach (KeyValuePair<string, object> entry in diagnostics.Properties)
				_out.WriteLine("{0} = {1}", entry.Key, entry.Value);
		}

		[Command("watch", "on|off   prints the events (status, network, group, command) as they are delivered")]
		void Watch(string[] args)
		{
			if (_watch != null)
				_events.Unsubscribe(_watch, typeof(IEvent));
			_watch = null;
			if (args[0] != "on")
				return;
			TextWriter output = _out;
			_watch = delegate(IEvent e)
			{
				string detail = string.Empty;
				StatusEvent status = e as StatusEvent;
				if (status != null)
					detail = status.Node.Name + ": " + string.Join(", ", Array.ConvertAll(status.Properties, p => p.Name + "=" + p.NewValue));
				NetworkChangedEvent network = e as NetworkChangedEvent;
				if (network != null)
					detail = network.Hint + " " + network.Node.Name;
				GroupEvent group = e as GroupEvent;
				if (group != null)
					detail = group.Hint + " " + group.Group.Name;
				GroupChangedEvent member = e as GroupChangedEvent;
				if (member != null)
					detail = member.Hint + " " + member.Node.Name + " in " + member.Group.Name;
				CommandEvent command = e as CommandEvent;
				if (command != null)
					detail = command.CommandName;
				output.WriteLine("event {0} {1}", e.GetType().Name, detail);
			};
			_events.Subscribe(_watch, typeof(IEvent));
		}
	}
}
