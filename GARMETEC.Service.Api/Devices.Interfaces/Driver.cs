/*
 * Declares the contracts between the service and device drivers. A factory lists the device models
 * it supports as DeviceDriverInfo and creates a driver from one model's ModelInfo. The node then
 * initialises the driver with its property bag and a callback, and gives it a Connection. Verbs
 * create ICommandExecute commands, which report through CommandCompleteEventArgs and
 * CommandProgressEventArgs. Further interfaces describe services a driver can use: queuing its own
 * commands, requesting jobs, reporting errors and file paths. The remaining interfaces cover
 * packet logging, parent-busy state, and a polling strategy that picks the next target across
 * command queues.
 */
using System;
using System.Collections;
using System.Globalization;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Devices.Interfaces
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Creates the drivers of one family of devices.
	/// </summary>
	public interface IDeviceDriverFactory
	{
		DeviceDriverInfo[] GetSupportedDevices();

		/// <summary>
		/// modelInfo is the ModelInfo string of one of the entries returned by GetSupportedDevices.
		/// </summary>
		IDeviceDriver Create(string modelInfo);
	}

	//-------------------------------------------------------------------------
	public interface IDeviceDriver
	{
		/// <summary>
		/// propertyBag is the driver's writable view of the node's properties, and callback gives
		/// access to the node's name, URI and system services.
		/// </summary>
		void Init(IPropertyBagUpdate propertyBag, INodeCallback callback);

		IConnection Connection { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// One device model of a driver factory.
	/// </summary>
	[Serializable]
	public class DeviceDriverInfo
	{
		public string Category { get; set; }

		public string[] SharingProtocols { get; set; }

		public bool RequiresConnection { get; set; }

		public bool SupportsImageDesign { get; set; }

		public bool Browsable { get; set; }

		public bool SupportsUploadingItfs { get; set; }

		public string[] ConnectionURIs { get; set; }

		/// <summary>Handed to IDeviceDriverFactory.Create.</summary>
		public string ModelInfo { get; set; }

		public string Company { get; set; }

		public string Copyright { get; set; }

		public string Version { get; set; }

		public string Description { get; set; }

		public object Icon { get; set; }

		public string Name { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// What the node offers its driver.
	/// </summary>
	public interface INodeCallback : IServiceProvider, IID
	{
		string Name { get; }

		string URI { get; }

		ISystemServiceContainer SystemServiceContainer { get; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The driver's side of the node's properties: changes between BeginUpdate and
	/// CompletedUpdate are reported together.
	/// </summary>
	public interface IPropertyBagUpdate : IPropertyBag
	{
		/// <summary>
		/// BeginUpdate and CompletedUpdate are meant to be called as a pair around a batch of
		/// property changes, so that those changes are reported together.
		/// </summary>
		void BeginUpdate();

		void CompletedUpdate();

		void Remove(string propertyName);
	}

	//-------------------------------------------------------------------------
	public interface ITemporalPropertyBag : IPropertyBag
	{
		/// <summary>Null when the property is absent.</summary>
		TimeAndValue Lookup(string propertyName);
	}

	//-------------------------------------------------------------------------
	public interface IForcePropertyUpdate
	{
		void ForceUpdate(string propertyName, object newValue);
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class TimeAndValue
	{
		/// <summary>
		/// Pairs a property value with the time it was recorded, as returned by
		/// ITemporalPropertyBag.Lookup.
		/// </summary>
		readonly DateTime _time;
		readonly object _value;

		public TimeAndValue(DateTime time, object value)
		{
			_time = time;
			_value = value;
		}

		public DateTime Time { get { return _time; } }

		public object Value { get { return _value; } }
	}

	//-------------------------------------------------------------------------
	public interface IVerbFactory
	{
		IVerbExecute[] CreateVerbs();
	}

	//-------------------------------------------------------------------------
	public interface IVerbExecute
	{
		string Name { get; }

		ICommandExecute CreateCommand();
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Adds verbs that every driver gets (GetConfig, SetConfig).
	/// </summary>
	public interface IVerbEmulatorEx
	{
		/// <summary>
		/// Implementations add their verbs into the dictionary they are given, alongside the
		/// driver's own verbs, rather than returning a new collection.
		/// </summary>
		void GetVerbs(INodeCallback node, IDeviceDriver driver, IDictionary verbs);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A driver's command: Perform ends by raising Complete once.
	/// </summary>
	public interface ICommandExecute
	{
		event EventHandler<CommandCompleteEventArgs> Complete;

		/// <summary>
		/// Completion is signalled by raising Complete once, not by Perform returning, so callers
		/// must subscribe to Complete before calling Perform.
		/// </summary>
		void Perform();

		void Fail();

		string GetName(CultureInfo ci);
	}

	//-------------------------------------------------------------------------
	public interface ICommandProgress
	{
		event EventHandler<CommandProgressEventArgs> Progress;
	}

	//-------------------------------------------------------------------------
	public interface ICommandRequiresTarget
	{
		ICommandTarget Target { set; }
	}

	//-------------------------------------------------------------------------
	public class CommandCompleteEventArgs : EventArgs
	{
		readonly ICommandExecute _command;
		readonly CmdStatus _status;
		readonly object _result;

		/// <summary>
		/// Chains to the three-argument constructor with a null result, for commands that return
		/// only a status.
		/// </summary>
		public CommandCompleteEventArgs(ICommandExecute command, CmdStatus status)
			: this(command, status, null)
		{
		}

		public CommandCompleteEventArgs(ICommandExecute command, CmdStatus status, object result)
		{
			_command = command;
			_status = status;
			_result = result;
		}

		public ICommandExecute Command { get { return _command; } }

		public CmdStatus Status { get { return _status; } }

		/// <summary>
		/// Result is an untyped object, so the receiver must know the specific command to cast it.
		/// </summary>
		public object Result { get { return _result; } }
	}

	//-------------------------------------------------------------------------
	public class CommandProgressEventArgs : EventArgs
	{
		readonly ICommandExecute _command;
		readonly int _percentComplete;
		readonly LocalisedMessage _message;

		public CommandProgressEventArgs(ICommandExecute command, int percentComplete, LocalisedMessage message)
		{
			_command = command;
			_percentComplete = percentComplete;
			_message = message;
		}

		public ICommandExecute Command { get { return _command; } }

		/// <summary>
		/// The value is stored as given, with no range check, so consumers should not assume it
		/// lies between 0 and 100.
		/// </summary>
		public int PercentComplete { get { return _percentComplete; } }

		public LocalisedMessage Message { get { return _message; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Holds a child device's queue while its parent works.
	/// </summary>
	public interface IParentState
	{
		bool IsActive { get; }

		/// <summary>
		/// Unlike ForceClearActive, SetActive and ClearActive return a bool, so a caller can find
		/// out whether the change was applied.
		/// </summary>
		bool SetActive();

		bool ClearActive();

		void ForceClearActive();
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Lets a driver queue commands of its own on its device.
	/// </summary>
	public interface ICommandService
	{
		void Submit(ICommandExecute command);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Lets a driver ask for a job (machine trigger) or report a job change, and look a job up.
	/// </summary>
	public interface IDownloadJobService
	{
		/// <summary>
		/// RequestJob asks for a job on the driver's behalf (machine trigger), while OnChangedJob
		/// only reports that the device's job has changed.
		/// </summary>
		void RequestJob(string jobid, string username);

		void OnChangedJob(string jobid, string username);

		/// <summary>
		/// Any problems found while resolving the job are added to errLog, which the caller then
		/// reads.
		/// </summary>
		IJobInstance GetJob(string jobid, IErrorLog errLog);
	}

	//-------------------------------------------------------------------------
	public interface IPathService
	{
		string InstanceFilePath { get; }

		string DriverFilePath { get; }
	}

	//-------------------------------------------------------------------------
	public interface IErrorReportService
	{
		/// <summary>
		/// Because details is a params array, a caller can pass msg alone, and details is then an
		/// empty array.
		/// </summary>
		void Report(ICmdMsg msg, params ICmdMsg[] details);
	}

	//-------------------------------------------------------------------------
	public class PacketInformationEventArgs : EventArgs
	{
		readonly string _information;

		public PacketInformationEventArgs(string information)
		{
			_information = information;
		}

		public string Information { get { return _information; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A driver that reports its traffic.
	/// </summary>
	public interface IPacketEvent
	{
		event EventHandler<PacketInformationEventArgs> PacketReceived;

		event EventHandler<PacketInformationEventArgs> PacketSent;
	}

	//-------------------------------------------------------------------------
	public interface IPacketEventEx
	{
		/// <summary>
		/// Write-only, so the driver switches packet logging on or off but callers cannot read the
		/// current setting.
		/// </summary>
		bool LogPackets { set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Chooses the next device to poll.
	/// </summary>
	public interface IPollingStrategy
	{
		/// <summary>
		/// Gives the strategy a snapshot of every queue's targets; GetNext then chooses from that
		/// snapshot until the next Reset.
		/// </summary>
		void Reset(ICommandTargetsOnQueue[] commandsOnQueue);

		IPollTarget GetNext();

		/// <summary>
		/// TimeToWait is a plain int; its unit comes from the implementing class.
		/// </summary>
		int TimeToWait { get; }
	}

	//-------------------------------------------------------------------------
	public interface IPollTarget : IID
	{
		object Tag { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The pollable devices of one command queue.
	/// </summary>
	public interface ICommandTargetsOnQueue
	{
		/// <summary>
		/// Length is a long, counting the commands waiting on the queue.
		/// </summary>
		long Length { get; }

		IPollTarget[] CommandTargets { get; }

		bool CanPoll { get; }
	}
}
