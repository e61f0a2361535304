/*
 * Tests drivers that run in separate PrinterHost.exe processes by starting ServiceHost.exe as a
 * child process for each test and typing commands on its standard input. Run finds where a
 * command's output ends by sending a numbered line that the console rejects and cutting the output
 * at that rejection. Hosts scans /proc for PrinterHost processes whose command line holds this
 * ServiceHost's process ID, so tests can count, kill and wait for hosts. ProbeFactory, registered
 * for the assembly as plug-in OopProbe, supplies a driver whose Poll changes property-bag,
 * configuration and system-property state, so the tests can see those changes reach the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Api;
using GARMETEC.Service.Devices.Interfaces;
using StandInPrinter;
using Xunit;

[assembly: PlugIn("OopProbe", typeof(Tests.ProbeFactory))]

namespace Tests
{
	/// <summary>
	/// Drivers run out of process: ServiceHost.exe from the tests' folder (a fresh process per test, as
	/// the factories are cached per process), driven through its console, runs the Devices service,
	/// whose OopDriverFactory and OopDriver start PrinterHost.exe beside it.
	/// </summary>
	public class OopDriverTests : IDisposable
	{
		/// <summary>
		/// Per-instance folder passed to the child as its settings path and removed in Dispose.
		/// </summary>
		readonly string _settings = Path.Combine(Path.GetTempPath(), "oop-" + Guid.NewGuid().ToString("N"));
		readonly PrinterSimulator _printer = new PrinterSimulator(IPAddress.Loopback, 0);
		readonly Process _program;
		/// <summary>
		/// Appended on the output-reading callback thread, so every append and read takes the lock.
		/// </summary>
		readonly StringBuilder _output = new StringBuilder();
		/// <summary>
		/// Numbers the marker lines, so an earlier rejection is never taken for the current one.
		/// </summary>
		int _commands;

		public OopDriverTests()
		{
			Directory.CreateDirectory(Temp);
			// mono runs the service executable from the test binaries' folder; redirected input
			// and output let the test drive its console.
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceHost.exe") + "\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			psi.EnvironmentVariables["NGW_SETTINGS_PATH"] = _settings;
			// TMPDIR moves the child's temporary files under the settings tree, where the logo
			// test looks for copies.
			psi.EnvironmentVariables["TMPDIR"] = Temp;
			_program = Process.Start(psi);
			_program.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
			_program.BeginOutputReadLine();
		}

		public void Dispose()
		{
			// Asks the console to quit and kills the process if it has not exited within 30
			// seconds.
			if (!_program.HasExited)
			{
				_program.StandardInput.WriteLine("quit");
				if (!_program.WaitForExit(30000))
					_program.Kill();
			}
			_printer.Dispose();
			// Waits until no host remains, so the host counts in later tests start from zero.
			WaitUntil(() => Hosts().Length == 0);
			Directory.Delete(_settings, true);
		}

		string Temp
		{
			get { return Path.Combine(_settings, "tmp"); }
		}

		string Output
		{
			get { lock (_output) return _output.ToString(); }
		}

		/// <summary>Runs a console command; its output ends where the console rejects the marker line after it.</summary>
		string Run(string line)
		{
			// For the third command the console gets the line, then '#3'; the result is the output
			// from where it stood before up to "unknown command '#3'".
			string marker = "unknown command '#" + ++_commands + "'";
			int start = Output.Length;
			_program.StandardInput.WriteLine(line);
			_program.StandardInput.WriteLine("#" + _commands);
			WaitUntil(() => Output.Contains(marker));
			string output = Output;
			// IndexOf finds the first match, and because each marker is numbered, that match
			// belongs to this command.
			return output.Substring(start, output.IndexOf(marker) - start);
		}

		static void WaitUntil(Func<bool> condition)
		{
			// Up to 300 checks 100 ms apart, about 30 seconds, since starting hosts takes longer
			// than in-process work.
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		/// <summary>The PrinterHost processes started by the service program.</summary>
		int[] Hosts()
		{
			List<int> hosts = new List<int>();
			foreach (string folder in Directory.GetDirectories("/proc"))
			{
				try
				{
					// cmdline holds the arguments separated by NUL bytes; a host counts when one
					// argument ends in PrinterHost.exe and another equals this ServiceHost's
					// process ID.
					string[] args = File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0');
					if (args.Any(a => a.EndsWith("PrinterHost.exe")) && args.Contains(_program.Id.ToString()))
						hosts.Add(int.Parse(Path.GetFileName(folder)));
				}
				catch (Exception)
				{
					// not a process, or one that has gone
				}
			}
			return hosts.ToArray();
		}

		/// <summary>Adds the stand-in printer, its driver out of process, and waits for its status.</summary>
		void AddPrinter()
		{
			string tcp = "Tcp:127.0.0.1:" + _printer.Port;
			// Set before add, so P1's driver is created inside a host.
			Run("property OutOfProcess_StandInPrinter true bool");
			Run("add P1 StandInPrinter:Model1 " + tcp);
			Run("verb P1 SetConfig Connection=" + tcp);
			WaitUntil(() => Run("show P1").Contains("Status = Ready"));
		}

		[Fact]
		public void Models_OfAnOutOfProcessFactory_AreListedThroughAHost()
		{
			Run("property OutOfProcess_StandInPrinter true bool");
			// Listing models with the property set must start exactly one host, which reports the
			// model.
			Assert.Contains("StandInPrinter:Model1  Stand-in printer Model1", Run("models"));
			Assert.Single(Hosts());
		}

		[Fact]
		public void Device_RunsItsVerbsInTheHost_LogosGoToATemporaryFolderForTheDownload()
		{
			string repository = Path.Combine(_settings, "Repositories", "Repo");
			Directory.CreateDirectory(repository);
			byte[] logo = { 1, 2, 3, 4 };
			File.WriteAllBytes(Path.Combine(repository, "logo.bmp"), logo);
			string image = Path.Combine(_settings, "image.xml");
			// The logo field's file is looked up through the repository named in DefaultLocation.
			File.WriteAllText(image, "<Image Version=\"1\" DefaultLocation=\"repository://Repo/\"><Fields>" +
				"<Field Name=\"Text\" /><LogoField Name=\"Logo\" FileName=\"logo.bmp\" /></Fields></Image>");
			List<byte[][]> copies = new List<byte[][]>();
			// At each SELECT this records the logo copies under Temp at that moment, which shows
			// the file exists while the host downloads.
			_printer.CommandReceived += command =>
			{
				if (command.StartsWith("SELECT"))
					copies.Add(Array.ConvertAll(Directory.GetFiles(Temp, "logo.bmp", SearchOption.AllDirectories), File.ReadAllBytes));
			};

			AddPrinter();
			Assert.Single(Hosts());
			// The Busy status set on the simulator has to show in show P1, so polling works
			// through the host.
			_printer.Status = "Busy";
			WaitUntil(() => Run("show P1").Contains("Status = Busy"));

			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J1=" + image));
			Assert.Equal("J1", _printer.CurrentJob);
			// Two jobs in one download share one logo copy, so the two SELECTs give two snapshots
			// of one file each.
			Assert.Contains("SelectMultipleJobs OK", Run("verb P1 SelectMultipleJobs J1=" + image + " J2=" + image));
			Assert.Equal("J1|J2", _printer.CurrentJob);

			// one copy per download (two jobs share it), there while the host downloads, gone once the result is in
			Assert.Equal(2, copies.Count);
			Assert.All(copies, files => Assert.Equal(logo, Assert.Single(files)));
			// The copies are removed once the results are in.
			Assert.Empty(Directory.GetFiles(Temp, "logo.bmp", SearchOption.AllDirectories));
		}

		[Fact]
		public void HostDies_TheDeviceWarns_AndTheNextCommandStartsANewHost()
		{
			AddPrinter();
			int host = Assert.Single(Hosts());
			// Killing the host must make the service warn, and the next verb must start a new
			// host.
			Process.GetProcessById(host).Kill();

			WaitUntil(() => Output.Contains("Warning: The driver hosting process for node 'P1' terminated abnormally."));
			// WaitUntil repeats the Poll verb until it answers OK.
			WaitUntil(() => Run("verb P1 Poll").Contains("Poll OK"));
			// The single remaining host has a process ID different from the killed one.
			Assert.NotEqual(host, Assert.Single(Hosts()));
			Assert.Contains("SelectJob OK", Run("verb P1 SelectJob J3"));
			Assert.Equal("J3", _printer.CurrentJob);
		}

		[Fact]
		public void RemovingTheDevice_EndsItsHost_AndHostsEndWithTheirParent()
		{
			AddPrinter();
			// Removing the only device ends its host.
			Assert.Contains("removed P1", Run("remove P1"));
			WaitUntil(() => Hosts().Length == 0);

			AddPrinter();
			// Listing models starts a second host next to P1's; killing ServiceHost must then end
			// both of them.
			Run("models");
			Assert.Equal(2, Hosts().Length);
			_program.Kill();
			WaitUntil(() => Hosts().Length == 0);
		}

		[Fact]
		public void TheHostsChanges_AreAppliedBackInOrder_ToProperties_Configuration_SystemProperties()
		{
			// With watch on, the bag's Init=yes appears in Output, even though Poll later removes
			// it from show P1.
			Run("watch on");
			Run("property OutOfProcess_OopProbe true bool");
			// ProbeDrop and the Drop setting exist only so that Poll can delete them.
			Run("property ProbeDrop x");
			Run("add P1 OopProbe:M Tcp:127.0.0.1:" + _printer.Port);
			Run("verb P1 SetConfig Drop=x");

			// Polls appears and Drop disappears once a poll has run in the host and its changes
			// have come back.
			WaitUntil(() => Run("verb P1 GetConfig").Contains("Polls = ") && !Run("verb P1 GetConfig").Contains("Drop"));
			Assert.Contains("Init=yes", Output);
			string shown = Run("show P1");
			// Step reads 2, the later of the two writes, so the changes are applied in order.
			Assert.Contains("Step = 2", shown);
			Assert.DoesNotContain("Init", shown);
			string properties = Run("property");
			Assert.Contains("ProbeSet = yes", properties);
			Assert.DoesNotContain("ProbeDrop", properties);
		}

		[Fact]
		public void ACommandThatThrowsInTheHost_Fails_AndTheNextOneRuns()
		{
			Run("property OutOfProcess_OopProbe true bool");
			Run("add P1 OopProbe:M Tcp:127.0.0.1:" + _printer.Port);
			// Throw=yes makes Poll throw in the host; the verb fails, and after Throw=no the next
			// Poll succeeds.
			Run("verb P1 SetConfig Throw=yes");
			Assert.Contains("Poll Failed", Run("verb P1 Poll"));
			Run("verb P1 SetConfig Throw=no");
			Assert.Contains("Poll OK", Run("verb P1 Poll"));
		}

		[Fact]
		public void HostDiesDuringACommand_TheCommandEnds_AndTheNextOneRuns()
		{
			// Poll waits in the host while this file exists.
			string block = Path.Combine(_settings, "block");
			File.WriteAllText(block, string.Empty);
			Run("property OutOfProcess_OopProbe true bool");
			Run("add P1 OopProbe:M Tcp:127.0.0.1:" + _printer.Port);
			Run("verb P1 SetConfig Block=" + block);
			int host = Assert.Single(Hosts());
			// the poll waits in the host until the host is killed
			using (new Timer(state => { Process.GetProcessById(host).Kill(); File.Delete(block); }, null, 3000, Timeout.Infinite))
				Assert.Matches("Poll (OK|Failed)", Run("verb P1 Poll"));
			Assert.Contains("Poll OK", Run("verb P1 Poll"));
		}
	}

	/// <summary>A driver whose Poll, run in PrinterHost, changes each kind of state the host reports back, or throws
	/// while its configuration holds Throw=yes, or waits while the file that Block names is there.</summary>
	public class ProbeFactory : IDeviceDriverFactory
	{
		/// <summary>
		/// One model, M; the tests add it as OopProbe:M, using the plug-in name from the assembly
		/// attribute.
		/// </summary>
		public DeviceDriverInfo[] GetSupportedDevices()
		{
			return new[] { new DeviceDriverInfo { Name = "Probe", ModelInfo = "M" } };
		}

		public IDeviceDriver Create(string modelInfo)
		{
			// modelInfo is ignored, and each call gives a new driver.
			return new ProbeDriver();
		}
	}

	/// <summary>
	/// Serves as its own verb factory and as its only verb, Poll; Init keeps the bag and node
	/// callback that Poll uses later.
	/// </summary>
	public class ProbeDriver : IDeviceDriver, IVerbFactory, IVerbExecute
	{
		IPropertyBagUpdate _bag;
		INodeCallback _node;
		/// <summary>
		/// Counts Polls on this driver instance, so a driver in a new host counts again from one.
		/// </summary>
		int _polls;

		public IConnection Connection { get; set; }

		public void Init(IPropertyBagUpdate bag, INodeCallback node)
		{
			_bag = bag;
			_node = node;
			// Written at init so that Poll can remove it and the test can see the removal.
			bag["Init"] = "yes";
		}

		public IVerbExecute[] CreateVerbs()
		{
			return new IVerbExecute[] { this };
		}

		public string Name
		{
			get { return "Poll"; }
		}

		public ICommandExecute CreateCommand()
		{
			return new Poll(this);
		}

		class Poll : ICommandExecute
		{
			readonly ProbeDriver _driver;

			public Poll(ProbeDriver driver)
			{
				_driver = driver;
			}

			public event EventHandler<CommandCompleteEventArgs> Complete;

			public void Perform()
			{
				IPlugInConfig config = (IPlugInConfig)_driver._node.GetService(typeof(IPlugInConfig));
				// Only the exact string yes makes Poll throw.
				if ("yes".Equals(config.GetProperty("Throw", null)))
					throw new InvalidOperationException("The probe throws.");
				// A missing Block setting gives the empty string, and File.Exists of an empty path
				// is false, so there is no wait.
				while (File.Exists(config.GetProperty("Block", string.Empty) as string))
					Thread.Sleep(100);
				// Both Step writes and the Init removal fall between BeginUpdate and
				// CompletedUpdate, which checks that a batched update keeps its order.
				_driver._bag.BeginUpdate();
				_driver._bag["Step"] = "1";
				_driver._bag["Step"] = "2";
				_driver._bag.Remove("Init");
				_driver._bag.CompletedUpdate();
				config.SetProperty("Polls", ++_driver._polls);
				config.RemoveProperty("Drop");
				ISystemProperties properties = (ISystemProperties)_driver._node.SystemServiceContainer.GetService("SystemProperties");
				properties["ProbeSet"] = "yes";
				properties.Delete("ProbeDrop");
				// Complete is raised only after every change has been made.
				Complete(this, new CommandCompleteEventArgs(this, CmdStatus.OK()));
			}

			public void Fail()
			{
			}

			public string GetName(CultureInfo ci)
			{
				return "Poll";
			}
		}
	}
}
