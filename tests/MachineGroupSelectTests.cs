/*
 * Tests group job selection by running a Host in process against three simulated printers that
 * listen on loopback ports. Each test gets its own settings folder, named by NGW_SETTINGS_PATH,
 * which holds a job template and a job-source file. The constructor then adds P1 to P3, waits
 * until each is Ready and puts all three in group Line1. Subscriptions made in Start collect error
 * and warning texts and the jobs of completed download commands, and the assertions read these
 * under locks. Trigger and Await hook P1's simulator to catch the RESULT line that comes back
 * after a selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Control;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Control.MachineGroupSelectManager;
using ServiceHost;
using StandInPrinter;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Machine group select (GARMETEC.Service.Control.MachineGroupSelectManager) in the service program stand-in: printers P1, P2, P3 in group Line1, a job
	/// source giving P1 and P2 the job J1 from repository Main; P1's operator asks for jobs.
	/// </summary>
	public class MachineGroupSelectTests : IDisposable
	{
		/// <summary>
		/// Unique per test instance, so each test starts from an empty settings tree; Dispose
		/// deletes it with everything in it.
		/// </summary>
		readonly string _settings = Path.Combine(Path.GetTempPath(), "mgs-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Port 0 lets each simulator take a free port; its Port property then gives the number
		/// used in the add commands.
		/// </summary>
		readonly PrinterSimulator[] _printers = { new PrinterSimulator(IPAddress.Loopback, 0), new PrinterSimulator(IPAddress.Loopback, 0), new PrinterSimulator(IPAddress.Loopback, 0) };
		/// <summary>
		/// Message texts of every ErrorOrWarningEvent, filled by the Start subscription and
		/// searched by Reported.
		/// </summary>
		readonly List<string> _messages = new List<string>();
		/// <summary>
		/// Jobs carried by completed download-job commands, one entry per such command.
		/// </summary>
		readonly List<IMachineSpecificJob> _selected = new List<IMachineSpecificJob>();
		Host _host;

		public MachineGroupSelectTests()
		{
			// Set before Start so that the Host built there uses the temporary folder and the
			// files written below.
			Environment.SetEnvironmentVariable("NGW_SETTINGS_PATH", _settings);
			Directory.CreateDirectory(Path.Combine(_settings, "Repositories", "Main"));
			Directory.CreateDirectory(Path.Combine(_settings, "ServiceHost"));
			// J1's template declares one prompt, Batch, whose current value A100 comes back in the
			// dynamic prompts test.
			File.WriteAllText(Path.Combine(_settings, "Repositories", "Main", "J1.xml"),
				"<Image Version=\"1\"><Fields /><Prompts><Prompt Name=\"Batch\" CurrentValue=\"A100\" /></Prompts></Image>");
			// Only P1 and P2 are given J1, so P3, although it is in the same group, is expected to
			// fail.
			File.WriteAllText(Path.Combine(_settings, "ServiceHost", "JobSources.xml"),
				"<JobSources><JobSource Repository=\"Main\"><Device Name=\"P1\" /><Device Name=\"P2\" /><Job ID=\"J1\" Template=\"J1.xml\" /></JobSource></JobSources>");
			Start();
			for (int i = 0; i < _printers.Length; i++)
			{
				string name = "P" + (i + 1);
				// Each printer is added by its TCP address, and show is polled until it reports
				// Ready, so tests start with connected printers.
				Run("add " + name + " StandInPrinter:Model1 Tcp:127.0.0.1:" + _printers[i].Port);
				WaitUntil(() => Run("show " + name).Contains("Status = Ready"));
			}
			Run("group-create Line1");
			Run("group-add Line1 P1 P2 P3");
		}

		public void Dispose()
		{
			// The host is stopped before the simulators are disposed, and only then is the
			// settings folder deleted.
			_host.Stop();
			foreach (PrinterSimulator printer in _printers)
				printer.Dispose();
			Directory.Delete(_settings, true);
		}

		void Start()
		{
			// Also called a second time after Stop, to check that settings come back; each call
			// builds a new Host and subscribes again.
			_host = new Host();
			_host.Start();
			IEventManager events = (IEventManager)_host.Container.GetService(typeof(IEventManager));
			// Subscribed by event type, so every event passed here is an ErrorOrWarningEvent.
			events.Subscribe(e => { lock (_messages) _messages.Add(((ErrorOrWarningEvent)e).Message.Message); }, typeof(ErrorOrWarningEvent));
			events.Subscribe(e =>
			{
				// The as cast gives null for commands that are not job downloads, and those are
				// ignored.
				IDownloadJobCommand args = ((CommandCompletedEvent)e).Command.Args as IDownloadJobCommand;
				if (args != null)
					lock (_selected) _selected.Add(args.Job);
			}, typeof(CommandCompletedEvent));
		}

		string Run(string line)
		{
			StringWriter output = new StringWriter();
			// Events are flushed before the output is read, so an assertion made right after Run
			// sees what the subscribers did.
			_host.Execute(line, output);
			_host.FlushEvents();
			return output.ToString();
		}

		static void WaitUntil(Func<bool> condition)
		{
			// Up to 200 checks 100 ms apart, about 20 seconds; the final assertion checks once
			// more, so a timeout fails the test.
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
			// Folder where the manager writes DynamicPrompts.Example.xml; a DynamicPrompts.xml
			// copied there adds prompts to later selections.
			get { return Path.Combine(_settings, "ServiceHost", "Machine Group Select Manager"); }
		}

		/// <summary>P1's operator asks for the job; the group's results that P1 then shows.</summary>
		string Trigger(string jobAndUser)
		{
			// The reply is caught through Await, whose handler is attached before P1 asks for the
			// job.
			string result = Await("RESULT", () => _printers[0].RequestJob(jobAndUser));
			_host.FlushEvents();
			return result;
		}

		/// <summary>Runs the action and waits for P1's printer to receive a command starting with prefix.</summary>
		string Await(string prefix, Action action)
		{
			// Set on the simulator's thread and read after WaitOne returns, which orders the write
			// before the read.
			string received = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Action<string> handler = c => { if (c.StartsWith(prefix)) { received = c.Trim(); done.Set(); } };
			// Attached before the action runs, so a fast reply is not missed, and removed in
			// finally even when the 20-second wait fails the test.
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
			// Line1 starts off; after Stop and a new Start the on state is still shown, so it was
			// saved in the settings folder.
			Assert.Contains("Line1: off", Run("group-select"));
			Assert.Contains("Line1: on", Run("group-select Line1 on"));
			_host.Stop();
			Start();
			Assert.Contains("Line1: on", Run("group-select"));

			IMachineGroupSelectManager manager = (IMachineGroupSelectManager)_host.Services.GetService("Machine Group Select Manager");
			// The group object is fetched before group-delete, so IsEnabled can still be asked
			// about it afterwards.
			IGroup group = ((IGroupManager)_host.Services.GetService("Group Manager")).LookUp("Line1");
			Run("group-delete Line1");
			Assert.False(manager.IsEnabled(group));
		}

		[Fact]
		public void DeviceAsksForJob_EveryDeviceOfItsEnabledGroupsWithTheJobGetsIt_TriggerGetsResults()
		{
			Run("group-select Line1 on");
			// P3 belongs to Line1 but not to J1's job source, so it fails while P1 and P2 get J1;
			// the expected string lists P1, P2, P3 in that order.
			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1"));
			Assert.Equal("J1", _printers[0].CurrentJob);
			Assert.Equal("J1", _printers[1].CurrentJob);
			Assert.Equal(string.Empty, _printers[2].CurrentJob);
			Assert.True(Reported("Job 'J1' is not available for device 'P3'."));
			Assert.True(Reported("Job 'J1' was not selected on all of P1, P2, P3 in groups 'Line1'."));
			// The first selection also writes the example prompts file.
			Assert.True(File.Exists(Path.Combine(PromptsFolder, "DynamicPrompts.Example.xml")));
		}

		[Fact]
		public void DeviceAsksForJob_ForAUserWithoutTheRightOrAnUnknownUser_IsRefused_NoDeviceChangesJob()
		{
			Run("group-select Line1 on");
			// The word after the job names the user; Operator lacks the right, so only a message
			// follows, which arrives later and is awaited.
			_printers[0].RequestJob("J1 Operator");
			WaitUntil(() => Reported("Job 'J1' was not selected: user 'Operator' may not select jobs."));
			// The request command answers on the console at once; the refusal for the unknown user
			// Nobody is reported afterwards as an event.
			Assert.Contains("P1: OK J1 Nobody", Run("request P1 J1 Nobody"));
			WaitUntil(() => Reported("Job 'J1' was not selected: user 'Nobody' is unknown."));
			_host.FlushEvents();
			// No printer changed job, and P1 received no RESULT line.
			Assert.All(_printers, p => Assert.Equal(string.Empty, p.CurrentJob));
			Assert.Equal(string.Empty, _printers[0].SelectionResult);

			// The same job asked for by Administrator goes through normally.
			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1 Administrator"));
		}

		[Fact]
		public void GroupSelect_SkipsTheTriggerUnlessTheEventAsks_AndDisabledGroups()
		{
			IEventPublisher events = (IEventPublisher)_host.Container.GetService(typeof(IEventPublisher));
			INode trigger = ((INodeManager)_host.Services.GetService("Node Manager")).LookUp("P1");
			IGroup[] groups = { ((IGroupManager)_host.Services.GetService("Group Manager")).LookUp("Line1") };
			// The fourth argument is false here; the expected results show that P1, the trigger,
			// is then left out of the selection.
			MachineGroupSelectEvent request = new MachineGroupSelectEvent("J1", trigger, groups, false, null);
			// Line1 is still off, so no device is tried and P1 receives a bare RESULT.
			Assert.Equal("RESULT", Await("RESULT", () => events.Publish(request)));

			Run("group-select Line1 on");
			// With the group on, only P2 and P3 are tried, and P1's current job stays empty.
			Assert.Equal("RESULT P2=OK, P3=Failed", Await("RESULT", () => events.Publish(request)));
			Assert.Equal(string.Empty, _printers[0].CurrentJob);
			Assert.Equal("J1", _printers[1].CurrentJob);
		}

		[Fact]
		public void DeviceAsksForJob_WhoseTemplateOrSettingsCannotBeRead_NoDeviceGetsIt_TriggerGetsFailures()
		{
			// J2's template file does not exist and J3 names a settings file that does not exist;
			// in either case every device fails.
			File.WriteAllText(Path.Combine(_settings, "ServiceHost", "JobSources.xml"),
				"<JobSources><JobSource Repository=\"Main\"><Device Name=\"P1\" /><Device Name=\"P2\" />"
				+ "<Job ID=\"J2\" Template=\"Missing.xml\" /><Job ID=\"J3\" Template=\"J1.xml\" Settings=\"Gone.xml\" /></JobSource></JobSources>");
			Run("group-select Line1 on");
			Assert.Equal("RESULT P1=Failed, P2=Failed, P3=Failed", Trigger("J2"));
			Assert.True(Reported("Job 'J2' is not available for device 'P1'."));
			Assert.Equal("RESULT P1=Failed, P2=Failed, P3=Failed", Trigger("J3"));
			Assert.True(Reported("Job 'J3' is not available for device 'P2'."));
			Assert.All(_printers, p => Assert.Equal(string.Empty, p.CurrentJob));
		}

		[Fact]
		public void GroupSelector_ADeviceWhoseDriverCannotSelectJobs_FailsAlone_TriggerGetsResults()
		{
			// Broken shares P3's simulator port; the test expects this model's driver to report
			// that it cannot select jobs.
			Run("add Broken StandInPrinter:Model9 Tcp:127.0.0.1:" + _printers[2].Port);
			File.WriteAllText(Path.Combine(_settings, "ServiceHost", "JobSources.xml"),
				"<JobSources><JobSource Repository=\"Main\"><Device Name=\"P2\" /><Device Name=\"Broken\" /><Job ID=\"J1\" Template=\"J1.xml\" /></JobSource></JobSources>");
			INodeManager nodes = (INodeManager)_host.Services.GetService("Node Manager");
			IGroup[] groups = { ((IGroupManager)_host.Services.GetService("Group Manager")).LookUp("Line1") };
			// P1 is the trigger but not in the device list, so the RESULT that P1 receives lists
			// only P2 and Broken.
			GroupSelector selector = new GroupSelector("J1", nodes.LookUp("P1"), new[] { nodes.LookUp("P2"), nodes.LookUp("Broken") }, null, groups, null,
				new MachineGroupSelectManagerContext(_host.Container, string.Empty));
			Assert.Equal("RESULT P2=OK, Broken=Failed", Await("RESULT", selector.Perform));
			_host.FlushEvents();
			// The reported message uses the name 'Node.Error' as it stands in the expected text.
			Assert.True(Reported("The driver of 'Node.Error' cannot select jobs."));
			Assert.Equal("J1", _printers[1].CurrentJob);
		}

		/// <summary>An event manager that hands a command's completion over at once, on the thread that submits it.</summary>
		class InstantEvents : IEventManager
		{
			EventDelegate _completed;
			public void Subscribe(EventDelegate handler, Type eventType, IPublisher publisher) { _completed = handler; }
			public void Unsubscribe(EventDelegate handler, Type eventType, IPublisher publisher) { }
			public void Subscribe(EventDelegate handler, Type eventType) { }
			public void Unsubscribe(EventDelegate handler, Type eventType) { }
			public void Subscribe(EventDelegate handler, string eventID) { }
			public void Unsubscribe(EventDelegate handler, string eventID) { }
			public void Subscribe(EventDelegate handler, string eventID, IPublisher publisher) { }
			public void Unsubscribe(EventDelegate handler, string eventID, IPublisher publisher) { }

			public class Command : ICommand
			{
				public InstantEvents Events;
				public object Args { get { return null; } }
				public object Tag { get; set; }
				public Guid SessionID { get { return Guid.Empty; } }
				public bool Visible { get { return false; } }
				public Guid ID { get { return Guid.Empty; } }
				public string GetName(CultureInfo culture) { return "Instant"; }
				/// <summary>
				/// Completion is raised inside Submit, before it returns; Events must be set and a
				/// handler subscribed first, or the call throws.
				/// </summary>
				public void Submit() { Events._completed(new CommandCompletedEvent(null, this, CmdStatus.OK(), null, this, false)); }
			}
		}

		[Fact]
		public void CombinedCommand_CommandsCompletingWithinTheirSubmit_CompleteItOnce()
		{
			InstantEvents events = new InstantEvents();
			CombinedCommand combined = new CombinedCommand(events);
			combined.Add(new InstantEvents.Command { Events = events });
			combined.Add(new InstantEvents.Command { Events = events });
			List<CommandCompletedEvent[]> completed = new List<CommandCompletedEvent[]>();
			combined.Completed += completed.Add;
			// Both commands complete during their own Submit, yet Completed must fire exactly once
			// and carry an OK status for each command.
			combined.Submit();
			Assert.Single(completed);
			Assert.All(completed[0], e => Assert.Equal(CmdResponse.OK, e.Status.Status));
		}

		[Fact]
		public void DynamicPrompts_AreAskedWithTheJobsOwn_AndBecomeJobDataOfTheirDeclaredType()
		{
			Run("group-select Line1 on");
			// The first selection creates the example file; copying it to DynamicPrompts.xml turns
			// its prompts on for the next selection.
			Trigger("J1");
			File.Copy(Path.Combine(PromptsFolder, "DynamicPrompts.Example.xml"), Path.Combine(PromptsFolder, "DynamicPrompts.xml"));
			// Jobs collected during the first selection are cleared, so the count below covers
			// only the second one.
			lock (_selected)
				_selected.Clear();

			List<string> prompts = new List<string>();
			// Collects every PROMPT command that P1 receives; this handler stays attached for the
			// rest of the test.
			_printers[0].CommandReceived += c => { if (c.StartsWith("PROMPT")) lock (prompts) prompts.Add(c); };
			Assert.Equal("RESULT P1=OK, P2=OK, P3=Failed", Trigger("J1"));
			_host.FlushEvents();
			// The template's own Batch prompt comes first, then the two from the copied file, with
			// their non-ASCII names kept intact.
			Assert.Equal(new[] { "PROMPT Batch=A100", "PROMPT Entrée Code-barres=000-0000000", "PROMPT Poids Actualisé=1234" }, prompts);
			lock (_selected)
			{
				// One job each for P1 and P2, the two devices that have J1.
				Assert.Equal(2, _selected.Count);
				foreach (IMachineSpecificJob job in _selected)
				{
					// Weight becomes the number 1234 through its declared type.
					Assert.Equal(1234, job.Properties["Weight"]);
					// a value that does not convert to its type stays text
					Assert.Equal("000-0000000", job.Properties["BarcodeOriginal"]);
					// The job's image refers to the template in repository Main.
					Assert.Contains("repository://Main/", job.Image);
				}
			}
		}
	}
}
