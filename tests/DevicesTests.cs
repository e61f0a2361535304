/*
 * Runs the Devices service inside a ServiceHost Host and drives it with text commands through
 * Host.Execute, asserting on the text written back. Two PrinterSimulator instances listen on
 * system-chosen loopback ports, and devices reach them through "Tcp:" URIs. Tests set a
 * simulator's status or read its current job to check both directions. Each instance points
 * NGW_SETTINGS_PATH at a new temporary folder and starts a host with event watching on. Restart
 * stops the host and starts a new one over the same folder to check what was saved. Later tests
 * reach the node manager, nodes and an internal iterator through reflection to check behaviour
 * under concurrent threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Devices;
using GARMETEC.Service.Devices.Interfaces;
using ServiceHost;
using StandInPrinter;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The Devices service (GARMETEC.Service.Devices) inside the service program stand-in, driven by its console commands,
	/// with printer simulators on free loopback ports.
	/// </summary>
	public class DevicesTests : IDisposable
	{
		/// <summary>
		/// A folder unique to each test instance keeps saved devices from one test out of another.
		/// Dispose deletes it.
		/// </summary>
		readonly string _settings = Path.Combine(Path.GetTempPath(), "devices-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Port 0 lets the system pick a free port, which is read back through printer.Port.
		/// </summary>
		readonly PrinterSimulator _printer = new PrinterSimulator(IPAddress.Loopback, 0);
		readonly PrinterSimulator _printer2 = new PrinterSimulator(IPAddress.Loopback, 0);
		readonly StringWriter _events = new StringWriter();
		readonly TextWriter _watched;
		Host _host;

		public DevicesTests()
		{
			// The variable is set before Start so the host finds the folder. It applies to the
			// whole process.
			Environment.SetEnvironmentVariable("NGW_SETTINGS_PATH", _settings);
			// The synchronized wrapper serialises writes from the host's threads, and Watched
			// locks the same wrapper while it reads the underlying writer.
			_watched = TextWriter.Synchronized(_events);
			Start();
		}

		public void Dispose()
		{
			_host.Stop();
			_printer.Dispose();
			_printer2.Dispose();
			Directory.Delete(_settings, true);
		}

		void Start()
		{
			_host = new Host();
			_host.Start();
			// "watch on" leaves _watched as the sink for events beyond this command. Because
			// Restart builds a new Host, it is issued again on every start.
			_host.Execute("watch on", _watched);
		}

		void Restart()
		{
			_host.Stop();
			Start();
		}

		/// <summary>
		/// Each command gets its own writer. The host's events are flushed before returning so that
		/// output caused by the command is included.
		/// </summary>
		string Run(string line)
		{
			StringWriter output = new StringWriter();
			_host.Execute(line, output);
			_host.FlushEvents();
			return output.ToString();
		}

		static string Tcp(PrinterSimulator printer)
		{
			return "Tcp:127.0.0.1:" + printer.Port;
		}

		/// <summary>Adds a device and waits until its Init has shown the printer's status.</summary>
		void Add(string name, PrinterSimulator printer)
		{
			Run("add " + name + " StandInPrinter:Model1 " + Tcp(printer));
			// Waits until the device shows the simulator's current status, which means Init has
			// run over the connection.
			WaitForProperty(name, "Status = " + printer.Status);
		}

		static void WaitUntil(Func<bool> condition)
		{
			// Checks up to 150 times, 100 ms apart, for about 15 s. The final assert evaluates
			// once more, so a success on the last check still passes.
			for (int i = 0; i < 150 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		void WaitForProperty(string device, string property)
		{
			// Carriage returns are dropped and the match needs two leading spaces and a trailing
			// newline. "Status = Ready" therefore matches a whole property line under either line
			// ending.
			WaitUntil(() => Run("show " + device).Replace("\r", "").Contains("  " + property + "\n"));
		}

		string Watched
		{
			get
			{
				// Events are flushed first so that pending ones are already in the log when it is
				// read.
				_host.FlushEvents();
				lock (_watched)
					return _events.ToString();
			}
		}

		[Fact]
		public void AddDevice_GetsDriverAndConnection_RunsInit_ShowsStatus()
		{
			Assert.Contains("StandInPrinter:Model1", Run("add P1 StandInPrinter:Model1 " + Tcp(_printer)));
			WaitForProperty("P1", "Status = Ready");
			Assert.Contains("event CommandCompletedEvent Init", Watched);
			Assert.Contains("Model = Model1", Run("show P1"));

			// A duplicate name is refused. An unknown model or an unknown driver still adds a
			// node, shown as Node.Error, and that node stays listed by "devices".
			Assert.Contains("error: The name 'P1' is already in use.", Run("add P1 StandInPrinter:Model1 " + Tcp(_printer)));
			Assert.Contains("Node.Error", Run("add Bad StandInPrinter:NoSuchModel " + Tcp(_printer)));
			Assert.Contains("Node.Error", Run("add Bad2 NoSuchDriver:Model1 " + Tcp(_printer)));
			string devices = Run("devices");
			Assert.Contains("P1", devices);
			Assert.Contains("Bad2", devices);
		}

		[Fact]
		public void Devices_AreSavedAndRestoredWithTheirDrivers_AndRemoved()
		{
			Add("P1", _printer);
			Add("P2", _printer2);
			Run("verb P1 SetConfig Speed=10");
			Restart();

			string devices = Run("devices");
			Assert.Contains("P1", devices);
			// After the restart both devices and P1's saved config are back. Changing the second
			// simulator's status and seeing it shown proves P2 reconnected and is polled again. A
			// removed device must also stay gone after another restart.
			Assert.Contains("P2  ", devices);
			Assert.DoesNotContain("Node.Error", devices);
			_printer2.Status = "Restored";
			WaitForProperty("P2", "Status = Restored");
			Assert.Contains("Speed = 10", Run("verb P1 GetConfig"));

			Assert.Contains("removed P1", Run("remove P1"));
			Assert.DoesNotContain("P1", Run("devices"));
			Restart();
			Assert.DoesNotContain("P1", Run("devices"));
			Assert.Contains("P2", Run("devices"));
		}

		[Fact]
		public void Remove_WaitsForTheCommandsQueuedBeforeIt()
		{
			// a printer that takes the connection but never answers: each request times out
			TcpListener mute = new TcpListener(IPAddress.Loopback, 0);
			mute.Start();
			try
			{
				Run("add M StandInPrinter:Model1 Tcp:127.0.0.1:" + ((IPEndPoint)mute.LocalEndpoint).Port);
				INode node = ((INodeManager)_host.Services.GetService("Node Manager")).LookUp("M");
				ICommand command = node.Verbs.Get("SelectJob").CreateCommand();
				((IDownloadJobCommand)command.Args).Job = new MachineSpecificJob(new JobInstance { Name = "J" });
				command.Submit();
				Run("remove M");

				string events = Watched;
				int selected = events.IndexOf("event CommandCompletedEvent SelectJob");
				Assert.True(selected >= 0, events);
				Assert.True(selected < events.IndexOf("event NetworkChangedEvent Remove"), events);
			}
			finally
			{
				mute.Stop();
			}
		}

		[Fact]
		public void Verbs_RunThroughTheQueue_SelectJobReachesThePrinter_ConfigVerbs()
		{
			Add("P1", _printer);
			string output = Run("verb P1 SelectJob Label1");
			// A verb's output shows the submitted, started and completed events on consecutive
			// indented lines. SelectMultipleJobs reaches the printer as the names joined with "|".
			Assert.Contains("CommandSubmittedEvent\n  CommandStartedEvent\n  CommandCompletedEvent", output.Replace("\r", ""));
			Assert.Contains("SelectJob OK", output);
			Assert.Equal("Label1", _printer.CurrentJob);
			WaitForProperty("P1", "CurrentJob = Label1");

			Assert.Contains("SelectMultipleJobs OK", Run("verb P1 SelectMultipleJobs A B"));
			Assert.Equal("A|B", _printer.CurrentJob);

			Assert.Contains("SetConfig OK", Run("verb P1 SetConfig Speed=10 Ink=black"));
			output = Run("verb P1 GetConfig");
			Assert.Contains("Ink = black", output);
			Assert.Contains("Speed = 10", output);
		}

		[Fact]
		public void Models_AreListedFromTheDriverFactories()
		{
			Assert.Contains("StandInPrinter:Model1  Stand-in printer Model1", Run("models"));
		}

		[Fact]
		public void Polling_ShowsThePrinterStatus_FollowsTheStrategyAndItsMinimumTimes()
		{
			Add("P1", _printer);
			_printer.Status = "Fault";
			WaitForProperty("P1", "Status = Fault");
			Assert.Contains("event StatusEvent P1: Status=Fault", Watched);

			// added after start, next to a device whose connection cannot be made (it has no queue)
			Run("add X StandInPrinter:Model1 Unknown:1");
			Add("P2", _printer2);
			_printer2.Status = "Busy";
			WaitForProperty("P2", "Status = Busy");

			// the minimum-time strategy leaves P1 alone for its minimum poll time; round robin has none
			string id = Run("show P1").Split(' ')[2];
			Run("property MinPollTime-" + id + " 3600000 int");
			// After the pauses P2 has picked up Idle while P1 still shows Fault, so the
			// minimum-time strategy skipped P1. Switching to round robin lets P1 be polled and
			// show Paused.
			Thread.Sleep(500);
			_printer.Status = "Paused";
			_printer2.Status = "Idle";
			WaitForProperty("P2", "Status = Idle");
			Thread.Sleep(500);
			Assert.Contains("Status = Fault", Run("show P1"));
			Run("property PollingStrategy RoundRobinPollingStrategy");
			WaitForProperty("P1", "Status = Paused");
		}

		[Fact]
		public void Groups_AreKeptRenamedSavedAndLoseRemovedDevices()
		{
			Add("P1", _printer);
			Add("P2", _printer2);
			// Trace: L1 gets P1 and P2, then loses P2. L2 gets P1 and is renamed LB. Creating L1
			// again is refused. Renaming P1 raises a GroupChangedEvent for each group holding it,
			// and both groups keep Printer1 across a restart. Removing the device empties L1,
			// deleting LB leaves only "L1: ", and a second restart must keep exactly that.
			Run("group-create L1");
			Run("group-create L2");
			Run("group-add L1 P1 P2");
			Run("group-add L2 P1");
			Run("group-remove L1 P2");
			Run("group-rename L2 LB");
			Assert.Contains("error: The name 'L1' is already in use.", Run("group-create L1"));

			Run("rename P1 Printer1");
			string events = Watched;
			Assert.Contains("event GroupChangedEvent Rename Printer1 in L1", events);
			Assert.Contains("event GroupChangedEvent Rename Printer1 in LB", events);

			Restart();
			string groups = Run("groups");
			Assert.Contains("L1: Printer1", groups);
			Assert.Contains("LB: Printer1", groups);
			Run("remove Printer1");
			Run("group-delete LB");
			Assert.Equal("L1: ", Run("groups").Trim('\r', '\n'));
			Restart();
			Assert.Equal("L1: ", Run("groups").Trim('\r', '\n'));
		}

		[Fact]
		public void Connections_DisableEnableAndChange_ThroughTransactions()
		{
			Add("P1", _printer);
			// Disabling wraps the URI in DisabledConnection, so Poll fails, and the disabled state
			// is saved across a restart. "connect" moves the device to the second simulator. The
			// three-step transaction must leave P1 enabled on the first simulator again.
			Assert.Contains("transaction complete", Run("disable P1"));
			Assert.Contains("DisabledConnection;" + Tcp(_printer) + "  (disabled)", Run("show P1"));
			Assert.Contains("Poll Failed", Run("verb P1 Poll"));

			Restart();
			Assert.Contains("(disabled)", Run("show P1"));
			Run("enable P1");
			WaitForProperty("P1", "Status = Ready");
			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J1"));
			Assert.Equal("J1", _printer.CurrentJob);

			_printer2.Status = "Second";
			Run("connect P1 " + Tcp(_printer2));
			WaitForProperty("P1", "Status = Second");
			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J2"));
			Assert.Equal("J2", _printer2.CurrentJob);

			Assert.Contains("transaction complete", Run("transaction \"disable P1\" \"connect P1 " + Tcp(_printer) + "\" \"enable P1\""));
			string shown = Run("show P1");
			Assert.Contains(Tcp(_printer), shown);
			Assert.DoesNotContain("disabled", shown);
			WaitForProperty("P1", "Status = Ready");
			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J3"));
			Assert.Equal("J3", _printer.CurrentJob);
		}

		[Fact]
		public void Diagnostics_ListEachDeviceNameAndId()
		{
			Add("P1", _printer);
			Add("P2", _printer2);
			// For each device, "diagnostics" must contain "name = id", with the id taken from the
			// same word of the "show" output as in the polling test.
			string ids = Run("diagnostics");
			foreach (string name in new[] { "P1", "P2" })
				Assert.Contains(name + " = " + Run("show " + name).Split(' ')[2], ids);
		}

		/// <summary>A command whose Perform throws instead of completing.</summary>
		class ThrowingCommand : ICommandExecute
		{
			/// <summary>
			/// Perform throws instead of raising Complete. Fail raises Complete with
			/// CmdStatus.Failed(). The name "Thrower" lets the test pick out this command's
			/// completion event.
			/// </summary>
			public event EventHandler<CommandCompleteEventArgs> Complete;

			public void Perform()
			{
				throw new InvalidOperationException("broken");
			}

			public void Fail()
			{
				if (Complete != null)
					Complete(this, new CommandCompleteEventArgs(this, CmdStatus.Failed()));
			}

			public string GetName(System.Globalization.CultureInfo ci)
			{
				return "Thrower";
			}
		}

		[Fact]
		public void CommandThatThrows_CompletesAsFailed_AndTheQueueMovesOn()
		{
			Add("P1", _printer);
			CmdStatus thrown = null;
			// The handler is subscribed straight to IEventManager, and the throwing command is
			// queued ahead of SelectJob. SelectJob must still complete, and the thrower's
			// completion must carry Failed.
			EventDelegate completed = e =>
			{
				CommandCompletedEvent end = (CommandCompletedEvent)e;
				if (end.CommandName == "Thrower")
					thrown = end.Status;
			};
			IEventManager events = (IEventManager)_host.Container.GetService(typeof(IEventManager));
			events.Subscribe(completed, typeof(CommandCompletedEvent));
			((ICommandService)((INodeManager)_host.Services.GetService("Node Manager")).LookUp("P1")).Submit(new ThrowingCommand());

			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J1"));
			Assert.Equal("J1", _printer.CurrentJob);
			Assert.NotNull(thrown);
			Assert.Equal(CmdResponse.Failed, thrown.Status);
			events.Unsubscribe(completed, typeof(CommandCompletedEvent));
		}

		/// <summary>Runs the work on that many threads, started together; returns when all have ended.</summary>
		static void AtOnce(int count, ThreadStart work)
		{
			// The Barrier holds every thread until all count threads have arrived, so each thread
			// starts work at the same moment. Every thread is joined before returning.
			Barrier barrier = new Barrier(count);
			Thread[] threads = Enumerable.Range(0, count).Select(i => new Thread(() => { barrier.SignalAndWait(); work(); })).ToArray();
			foreach (Thread thread in threads)
				thread.Start();
			foreach (Thread thread in threads)
				thread.Join();
		}

		/// <summary>A connection that counts the handlers of its Removed event.</summary>
		class CountingConnection : IConnection
		{
			public int RemovedHandlers;
			public string URI { get { return "Counting:1"; } }
			public IConnection Root { get { return this; } }
			public bool IsOpen { get { return false; } }
			public void Open() { }
			public void Close() { }
			public void Send(byte[] data) { }
			public event EventHandler<BytesReceivedEventArgs> Bytes { add { } remove { } }
			public event EventHandler Opened { add { } remove { } }
			public event EventHandler Removed
			{
				// The count changes atomically because handlers may be attached from several
				// threads at once.
				add { Interlocked.Increment(ref RemovedHandlers); }
				remove { Interlocked.Decrement(ref RemovedHandlers); }
			}
		}

		[Fact]
		public void CommandQueueOfANewConnection_AskedForByThreadsAtOnce_WatchesItsRemovalOnce()
		{
			Add("P1", _printer);
			INode node = ((INodeManager)_host.Services.GetService("Node Manager")).LookUp("P1");
			IDeviceDriver driver = (IDeviceDriver)node.GetType().GetProperty("Driver").GetValue(node, null);
			PropertyInfo commands = node.GetType().GetProperty("Commands", BindingFlags.Instance | BindingFlags.NonPublic);
			IConnection original = driver.Connection;
			try
			{
				// Each of the 1000 rounds gives the driver a fresh connection and then has four
				// threads read the node's non-public Commands property at once. Exactly one
				// Removed handler must result, so the command queue for that connection was set up
				// once. The original connection is restored afterwards.
				for (int round = 0; round < 1000; round++)
				{
					CountingConnection connection = new CountingConnection();
					driver.Connection = connection;
					AtOnce(4, () => commands.GetValue(node, null));
					Assert.Equal(1, connection.RemovedHandlers);
				}
			}
			finally
			{
				driver.Connection = original;
			}
		}

		/// <summary>The poll targets of one command queue.</summary>
		class Targets : ICommandTargetsOnQueue
		{
			readonly IPollTarget[] _targets;

			/// <summary>
			/// Builds count Target objects. CanPoll is always true, so every target is eligible.
			/// </summary>
			public Targets(int count)
			{
				_targets = new IPollTarget[count];
				for (int i = 0; i < count; i++)
					_targets[i] = new Target();
			}

			public long Length { get { return _targets.Length; } }
			public IPollTarget[] CommandTargets { get { return _targets; } }
			public bool CanPoll { get { return true; } }
		}

		class Target : IPollTarget
		{
			public int Polled;
			public object Tag { get; set; }
			public Guid ID { get { return Guid.Empty; } }
		}

		static Func<IPollTarget> Iterator(ICommandTargetsOnQueue targets)
		{
			// CommandTargetIterator is reached by name in the Devices assembly and built with the
			// targets as its constructor argument. Its GetNext is then bound as a Func.
			object iterator = Activator.CreateInstance(typeof(NodeManager).Assembly.GetType("GARMETEC.Service.Devices.CommandTargetIterator"), targets);
			return (Func<IPollTarget>)Delegate.CreateDelegate(typeof(Func<IPollTarget>), iterator, "GetNext");
		}

		[Fact]
		public void CommandTargetIterator_GivesNullWithoutTargets_AndEachTargetInTurnToConcurrentCallers()
		{
			// With no targets, GetNext is expected to return null.
			Assert.Null(Iterator(new Targets(0))());

			Targets targets = new Targets(3);
			Func<IPollTarget> next = Iterator(targets);
			Exception failure = null;
			// Four threads make 750000 calls each, 3000000 in all, spread over three targets. Each
			// target reaches 1000000 only if every call hands out the next target in turn with
			// none lost. Exceptions are captured because a throw on a worker thread would not fail
			// the test.
			AtOnce(4, () =>
			{
				try
				{
					for (int n = 0; n < 750000; n++)
						Interlocked.Increment(ref ((Target)next()).Polled);
				}
				catch (Exception e)
				{
					failure = e;
				}
			});
			Assert.Null(failure);
			foreach (IPollTarget target in targets.CommandTargets)
				Assert.Equal(1000000, ((Target)target).Polled);
		}
	}
}
