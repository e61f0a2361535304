// Stand-in for a real printer's device-driver plug-in (not to be had): the driver factory
// "StandInPrinter" (model "Model1") and its driver, which talks to the printer simulator
// (PrinterSimulator.cs) through GARMETEC.NGW.Driver.Utilities.Comms' Processor and CLIPacketReader. Its verbs: Init and Poll
// (the status and current job into the node's properties "Status" and "CurrentJob"), SelectJob and
// SelectMultipleJobs (the jobs by name; the printer then reports them as its current job).
// Run out of process (PrinterHost), where the node's connection is not handed on, the driver opens
// its own: the connection URI in its configuration entry "Connection".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using GARMETEC.NGW.Driver.Utilities.Comms;
using GARMETEC.PlugIns;
using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Devices.Interfaces;

[assembly: PlugIn("StandInPrinter", typeof(StandInPrinter.StandInPrinterFactory))]

namespace StandInPrinter
{
	public class StandInPrinterFactory : IDeviceDriverFactory
	{
		public const string MODEL = "Model1";

		public DeviceDriverInfo[] GetSupportedDevices()
		{
			return new DeviceDriverInfo[]
			{
				new DeviceDriverInfo
				{
					Name = "Stand-in printer " + MODEL, ModelInfo = MODEL, Category = "Printer",
					Description = "Printer simulator reached over TCP", Company = "Stand-in", Copyright = string.Empty,
					Version = "1.0", SharingProtocols = new string[0], RequiresConnection = true, Browsable = true,
					ConnectionURIs = new[] { "Tcp:127.0.0.1:9100" }
				}
			};
		}

		public IDeviceDriver Create(string modelInfo)
		{
			if (modelInfo != MODEL)
				throw new ArgumentException("The stand-in printer has no model '" + modelInfo + "'.");
			return new StandInPrinterDriver(modelInfo);
		}
	}

	public partial class StandInPrinterDriver : IDeviceDriver, IVerbFactory, IDisposable
	{
		internal readonly Processor Processor = new Processor(null, new CLIPacketReader(new ReplyFactory()));
		readonly string _model;
		internal IPropertyBagUpdate Properties;
		INodeCallback _callback;
		IConnection _own;

		public StandInPrinterDriver(string model)
		{
			_model = model;
		}

		public void Init(IPropertyBagUpdate propertyBag, INodeCallback callback)
		{
			Properties = propertyBag;
			_callback = callback;
			Properties.BeginUpdate();
			Properties["Model"] = _model;
			Properties["Status"] = "Unknown";
			Properties.CompletedUpdate();
		}

		public IConnection Connection
		{
			get { return Processor.Connection; }
			set { Processor.Connection = value; }
		}

		public IVerbExecute[] CreateVerbs()
		{
			return new IVerbExecute[]
			{
				new Verb("Init", () => new StatusCommand(this, "Init")),
				new Verb("Poll", () => new StatusCommand(this, "Poll")),
				new Verb("SelectJob", () => new SelectJobCommand(this)),
				new Verb("SelectMultipleJobs", () => new SelectMultipleJobsCommand(this)),
				new Verb("RequestUserInput", () => new RequestUserInputCommand(this)),
				new Verb("GroupSelectionResult", () => new GroupSelectionResultCommand(this))
			};
		}

		public void Dispose()
		{
			Processor.Connection = null;
			if (_own != null)
				((IDisposable)_own).Dispose();
		}

		/// <summary>Without a connection from the node, opens the one the configuration names.</summary>
		internal void Connect(int timeoutMillis)
		{
			string uri = Processor.Connection == null ? (string)((IPlugInConfig)_callback.GetService(typeof(IPlugInConfig))).GetProperty("Connection", null) : null;
			if (uri == null)
				return;
			_own = TypeProvider.CreateInstance<IConnection>(TypeIdParser.ParseToken(uri).FactoryId, uri);
			ManualResetEvent opened = new ManualResetEvent(false);
			_own.Opened += delegate { opened.Set(); };
			_own.Open();
			opened.WaitOne(timeoutMillis);
			Processor.Connection = _own;
		}

		internal void SetProperties(params string[] namesAndValues)
		{
			Properties.BeginUpdate();
			for (int i = 0; i < namesAndValues.Length; i += 2)
				Properties[namesAndValues[i]] = namesAndValues[i + 1];
			Properties.CompletedUpdate();
		}

		class Verb : IVerbExecute
		{
			readonly string _name;
			readonly Func<ICommandExecute> _create;

			public Verb(string name, Func<ICommandExecute> create)
			{
				_name = name;
				_create = create;
			}

			public string Name { get { return _name; } }

			public ICommandExecute CreateCommand()
			{
				return _create();
			}
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>A command of the printer: requests sent one after another, then Complete once.</summary>
	public abstract class PrinterCommand : ICommandExecute
	{
		const int TIMEOUT_MILLIS = 3000;

		protected readonly StandInPrinterDriver Driver;
		readonly string _name;
		int _completed;

		protected PrinterCommand(StandInPrinterDriver driver, string name)
		{
			Driver = driver;
			_name = name;
		}

		public event EventHandler<CommandCompleteEventArgs> Complete;

		public void Perform()
		{
			try
			{
				Driver.Connect(TIMEOUT_MILLIS);
				Run();
			}
			catch (Exception e)
			{
				Finish(new CmdStatus(CmdResponse.Failed, new LocalisedMessage(e.Message)));
			}
		}

		public void Fail()
		{
			Finish(CmdStatus.Failed());
		}

		public string GetName(CultureInfo ci)
		{
			return _name;
		}

		protected abstract void Run();

		/// <summary>Sends a command line; the text of an "OK" reply goes to onReply.</summary>
		protected void Request(string command, Action<string> onReply)
		{
			Driver.Processor.Send(new Line(command), typeof(Reply), delegate(Processor sender, PacketEventArgs args)
			{
				try
				{
					onReply(((Reply)args.Packet).Text);
				}
				catch (Exception e)
				{
					Finish(new CmdStatus(CmdResponse.Failed, new LocalisedMessage(e.Message)));
				}
			}, delegate(Processor sender, ErrorArgs args)
			{
				OnError(args);
				string reason = args.Packet != null ? args.Packet.DebugOutput : args.Reason.ToString();
				Finish(new CmdStatus(CmdResponse.Failed, new LocalisedMessage(reason)));
			}, TIMEOUT_MILLIS, this);
		}

		protected virtual void OnError(ErrorArgs args)
		{
		}

		protected void Finish(CmdStatus status)
		{
			if (Interlocked.Exchange(ref _completed, 1) != 0)
				return;
			EventHandler<CommandCompleteEventArgs> complete = Complete;
			if (complete != null)
				complete(this, new CommandCompleteEventArgs(this, status));
		}

		protected static string NameOf(IMachineSpecificJob job)
		{
			JobInstance instance = job as JobInstance;
			if (instance == null || string.IsNullOrEmpty(instance.Name))
				throw new ArgumentException("The job has no name.");
			return instance.Name;
		}
	}

	/// <summary>Init and Poll: the printer's status and current job into the node's properties.</summary>
	class StatusCommand : PrinterCommand
	{
		public StatusCommand(StandInPrinterDriver driver, string name)
			: base(driver, name)
		{
		}

		protected override void Run()
		{
			Request("STATUS", status => Request("JOB", job =>
			{
				Driver.SetProperties("Status", status, "CurrentJob", job);
				Request("TRIGGER", request => { Driver.RequestJob(request); Finish(CmdStatus.OK()); });
			}));
		}

		protected override void OnError(ErrorArgs args)
		{
			if (args.Reason != ErrorArgs.ReasonType.UnexpectedPacket)
				Driver.SetProperties("Status", "Offline");
		}
	}

	public class SelectJobCommand : PrinterCommand, IDownloadJobCommand
	{
		public SelectJobCommand(StandInPrinterDriver driver)
			: base(driver, "SelectJob")
		{
		}

		public IMachineSpecificJob Job { get; set; }

		protected override void Run()
		{
			Select(NameOf(Job));
		}

		protected void Select(string jobs)
		{
			Request("SELECT " + jobs, job =>
			{
				Driver.SetProperties("CurrentJob", job);
				Finish(CmdStatus.OK());
			});
		}
	}

	/// <summary>Several jobs at once; the printer reports them as one current job "a|b".</summary>
	public class SelectMultipleJobsCommand : SelectJobCommand, IMultipleDownloadJobCommand
	{
		public SelectMultipleJobsCommand(StandInPrinterDriver driver)
			: base(driver)
		{
		}

		public IMachineSpecificJob[] Jobs { get; set; }

		protected override void Run()
		{
			Select(string.Join("|", Array.ConvertAll(Jobs, NameOf)));
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>A command line sent to the printer.</summary>
	class Line : IPacket
	{
		readonly string _text;

		public Line(string text)
		{
			_text = text;
		}

		public string DebugOutput { get { return _text; } }

		public bool OutOfBand { get { return false; } }

		public byte[] ToBytes()
		{
			return Encoding.UTF8.GetBytes(_text + "\r");
		}
	}

	/// <summary>An "OK" reply line; anything else the printer says is a Line (an unexpected packet).</summary>
	class Reply : Line
	{
		public Reply(string text)
			: base(text)
		{
		}

		public string Text { get { return DebugOutput.Length > 2 ? DebugOutput.Substring(3) : string.Empty; } }
	}

	class ReplyFactory : IPacketFactory
	{
		public IPacket Create(byte[] data)
		{
			string text = Encoding.UTF8.GetString(data);
			return text == "OK" || text.StartsWith("OK ") ? new Reply(text) : new Line(text);
		}
	}
}
