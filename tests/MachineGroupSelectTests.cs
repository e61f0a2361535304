using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Control;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using ServiceHost;
using StandInPrinter;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Machine group select (011) in the service program stand-in: printers P1, P2, P3 in group Line1, a job
	/// source giving P1 and P2 the job J1 from repository Main; P1's operator asks for jobs.
	/// </summary>
	public class MachineGroupSelectTests : IDisposable
	{
		readonly string _settings = Path.Combine(Path.GetTempPath(), "mgs-" + Guid.NewGuid().ToString("N"));
		readonly PrinterSimulator[] _printers = { new PrinterSimulator(IPAddress.Loopback, 0), new PrinterSimulator(IPAddress.Loopback, 0), new PrinterSimulator(IPAddress.Loopback, 0) };
		readonly List<string> _messages = new List<string>();
		readonly List<IMachineSpecificJob> _selected = new List<IMachineSpecificJob>();
		Host _host;

		public MachineGroupSelectTests()
		{
			Environment.SetEnvironmentVariable("NGW_SETTINGS_PATH", _settings);
			Directory.CreateDirectory(Path.Combine(_settings, "Repositories", "Main"));
			Directory.CreateDirectory(Path.Combine(_settings, "ServiceHost"));
			File.WriteAllText(Path.Combine(_settings, "Repositories", "Main", "J1.xml"),
				"<Image Version=\"1\"><Fields /><Prompts><Prompt Name=\"Batch\" CurrentValue=\"A100\" /></Prompts></Image>");
			File.WriteAllText(Path.Combine(_settings, "ServiceHost", "JobSources.xml"),
				"<JobSources><JobSource Repository=\"Main\"><Device Name=\"P1\" /><Device Name=\"P2\" /><Job ID=\"J1\" Template=\"J1.xml\" /></JobSource></JobSources>");
			Start();
			for (int i = 0; i < _printers.Length; i++)
			{
				string name = "P" + (i + 1);
				Run("add " + name + " StandInPrinter:Model1 Tcp:127.0.0.1:" + _printers[i].Port);
				WaitUntil(() => Run("show " + name).Contains("Status = Ready"));
			}
			Run("group-create Line1");
			Run("group-add Line1 P1 P2 P3");
		}

		public void Dispose()
		{
			_host.Stop();
			foreach (PrinterSimulator printer in _printers)
				printer.Dispose();
			Directory.Delete(_settings, true);
		}

		void Start()
		{
			_host = new Host();
			_host.Start();
			IEventManager events = (IEventManager)_host.Container.GetService(typeof(IEventManager));
			events.Subscribe(e => { lock (_messages) _messages.Add(((ErrorOrWarningEvent)e).Message.Message); }, typeof(ErrorOrWarningEvent));
			events.Subscribe(e =>
			{
				IDownloadJobCommand args = ((CommandCompletedEvent)e).Command.Args as IDownloadJobCommand;
				if (args != null)
					lock (_selected) _selected.Add(args.Job);
			}, typeof(CommandCompletedEvent));
		}

		string Run(string line)
		{
			StringWriter output = new StringWriter();
			_host.Execute(line, output);
			_host.FlushEvents();
			return output.ToString();
		}

		static void WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		bool Reported(string message)
		{
			lock (_messages)
				return _messages.Contains(message);
		}

		string PromptsFolder
		{
			get { return Path.Combine(_settings, "ServiceHost", "Machine Group Select Manager"); }
		}

		/// <summary>P1's operator asks for the job; the group's results that P1 then shows.</summary>
		string Trigger(string jobAndUser)
		{
			string result = Await("RESULT", () => _printers[0].RequestJob(jobAndUser));
			_host.FlushEvents();
			return result;
		}

		/// <summary>Runs the action and waits for P1's printer to receive a command starting with prefix.</summary>
		string Await(string prefix, Action action)
		{
			string received = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Action<string> handler = c => { if (c.StartsWith(prefix)) { received = c.Trim(); done.Set(); } };
			_printers[0].CommandReceived += handler;
			try
			{
				action();
				Assert.True(done.WaitOne(20000));
			}
			finally
			{
				_printers[0].CommandReceived -= handler;
			}
			return received;
		}

		[Fact]
		public void GroupSelectSetting_IsSavedAndRestored_AndDroppedWithItsGroup()
		{
			Assert.Contains("Line1: off", Run("group-select"));
			Assert.Contains("Line1: on", Run("group-select Line1 on"));
			_host.Stop();
			Start();
			Assert.Contains("Line1: on", Run("group-select"));

			IMachineGroupSelectManager manager = (IMachineGroupSelectManager)_host.Services.GetService("Machine Group Select Manager");
			IGroup group = ((IGroupManager)_host.Services.GetService("Group Manager")).LookUp("Line1");
			Run("group-delete Line1");
			Assert.False(manager.IsEnabled(group));
		}

		[Fact]
		public void DeviceAsksForJob_EveryDeviceOfItsEnabledGroupsWithTheJobGetsIt_TriggerGetsResults()
		{
			Run("group-select Line1 on");
			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1"));
			Assert.Equal("J1", _printers[0].CurrentJob);
			Assert.Equal("J1", _printers[1].CurrentJob);
			Assert.Equal(string.Empty, _printers[2].CurrentJob);
			Assert.True(Reported("Job 'J1' is not available for device 'P3'."));
			Assert.True(Reported("Job 'J1' was not selected on all of P1, P2, P3 in groups 'Line1'."));
			Assert.True(File.Exists(Path.Combine(PromptsFolder, "DynamicPrompts.Example.xml")));
		}

		[Fact]
		public void DeviceAsksForJob_ForAUserWithoutTheRightOrAnUnknownUser_IsRefused_NoDeviceChangesJob()
		{
			Run("group-select Line1 on");
			_printers[0].RequestJob("J1 Operator");
			WaitUntil(() => Reported("Job 'J1' was not selected: user 'Operator' may not select jobs."));
			Assert.Contains("P1: OK J1 Nobody", Run("request P1 J1 Nobody"));
			WaitUntil(() => Reported("Job 'J1' was not selected: user 'Nobody' is unknown."));
			_host.FlushEvents();
			Assert.All(_printers, p => Assert.Equal(string.Empty, p.CurrentJob));
			Assert.Equal(string.Empty, _printers[0].SelectionResult);

			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1 Administrator"));
		}

		[Fact]
		public void GroupSelect_SkipsTheTriggerUnlessTheEventAsks_AndDisabledGroups()
		{
			IEventPublisher events = (IEventPublisher)_host.Container.GetService(typeof(IEventPublisher));
			INode trigger = ((INodeManager)_host.Services.GetService("Node Manager")).LookUp("P1");
			IGroup[] groups = { ((IGroupManager)_host.Services.GetService("Group Manager")).LookUp("Line1") };
			MachineGroupSelectEvent request = new MachineGroupSelectEvent("J1", trigger, groups, false, null);
			Assert.Equal("RESULT", Await("RESULT", () => events.Publish(request)));

			Run("group-select Line1 on");
			Assert.Equal("RESULT P2=OK, P3=Failed", Await("RESULT", () => events.Publish(request)));
			Assert.Equal(string.Empty, _printers[0].CurrentJob);
			Assert.Equal("J1", _printers[1].CurrentJob);
		}

		[Fact]
		public void DynamicPrompts_AreAskedWithTheJobsOwn_AndBecomeJobDataOfTheirDeclaredType()
		{
			Run("group-select Line1 on");
			Trigger("J1");
			File.Copy(Path.Combine(PromptsFolder, "DynamicPrompts.Example.xml"), Path.Combine(PromptsFolder, "DynamicPrompts.xml"));
			lock (_selected)
				_selected.Clear();

			List<string> prompts = new List<string>();
			_printers[0].CommandReceived += c => { if (c.StartsWith("PROMPT")) lock (prompts) prompts.Add(c); };
			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1"));
			_host.FlushEvents();
			Assert.Equal(new[] { "PROMPT Batch=A100", "PROMPT Entrée Code-barres=000-0000000", "PROMPT Poids Actualisé=1234" }, prompts);
			lock (_selected)
			{
				Assert.Equal(2, _selected.Count);
				foreach (IMachineSpecificJob job in _selected)
				{
					Assert.Equal(1234, job.Properties["Weight"]);
					// a value that does not convert to its type stays text
					Assert.Equal("000-0000000", job.Properties["BarcodeOriginal"]);
					Assert.Contains("repository://Main/", job.Image);
				}
			}
		}
	}
}
