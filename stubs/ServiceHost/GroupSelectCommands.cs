// Part of the service program stand-in: adds the job sources, job data manager and storage location
// (JobServices.cs) to the host, and console commands for machine-triggered group select (GARMETEC.Service.Control.MachineGroupSelectManager): turn it
// on or off for a group, list the job sources, and let a device's printer ask for a job.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using GARMETEC.Service.Api.Control;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	public partial class Host
	{
		readonly JobSourceManager _jobSources = new JobSourceManager();

		void AddJobServices()
		{
			_services.Add("Job Source Manager", _jobSources);
			_services.Add("Job Data Manager", new JobDataManager());
			_container.AddService(typeof(IStorageLocation), new StorageLocation());
		}

		[Command("group-select", "[GROUP on|off]   turns machine-triggered group select on or off for a group; lists the groups' settings")]
		void GroupSelect(string[] args)
		{
			IMachineGroupSelectManager manager = (IMachineGroupSelectManager)_services.GetService("Machine Group Select Manager");
			if (args.Length > 0)
				manager.SetEnabled(Group(args[0]), args[1] == "on");
			foreach (IGroup group in GroupManager.Groups)
				_out.WriteLine("{0}: {1}", group.Name, manager.IsEnabled(group) ? "on" : "off");
		}

		[Command("jobs", "   the job sources (JobSources.xml): repository, devices, and each job's template and settings")]
		void ListJobs(string[] args)
		{
			foreach (JobSource source in _jobSources.JobSources)
			{
				List<string> devices = new List<string>();
				foreach (INode node in source.Nodes)
					devices.Add(node.Name);
				_out.WriteLine("{0}: {1}", source.Repository, string.Join(", ", devices));
				foreach (Job job in source.Jobs)
					_out.WriteLine("  {0}  {1}  {2}", job.Name, job.TemplateName, job.SettingsName);
			}
		}

		[Command("request", "DEVICE JOB [USER]   the device's printer asks for the job (as its operator would)")]
		void RequestJob(string[] args)
		{
			string[] uri = NodeManager.GetSnapshot(Device(args[0]), NodeSnapshotHint.Normal).ConnectionURI.Split(':');
			byte[] line = Encoding.UTF8.GetBytes("REQUEST " + args[1] + (args.Length > 2 ? " " + args[2] : string.Empty) + "\r");
			using (TcpClient printer = new TcpClient(uri[uri.Length - 2], int.Parse(uri[uri.Length - 1])))
			{
				NetworkStream stream = printer.GetStream();
				stream.Write(line, 0, line.Length);
				StringBuilder reply = new StringBuilder();
				int c;
				while ((c = stream.ReadByte()) > 0 && c != '\r')
					reply.Append((char)c);
				_out.WriteLine("{0}: {1}", args[0], reply);
			}
		}
	}
}
