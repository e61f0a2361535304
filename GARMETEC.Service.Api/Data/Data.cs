using System;
using System.Collections;
using System.Collections.Generic;

namespace GARMETEC.Service.Api.Data
{
	//-------------------------------------------------------------------------
	public enum DataItemHint
	{
		Subscribe,
		Unsubscribe
	}

	//-------------------------------------------------------------------------
	public class DataItemChangedInfo
	{
		readonly string _dataItem;
		readonly DataItemHint _hint;

		public DataItemChangedInfo(string dataItem, DataItemHint hint)
		{
			_dataItem = dataItem;
			_hint = hint;
		}

		public string DataItem
		{
			get { return _dataItem; }
		}

		public DataItemHint Hint
		{
			get { return _hint; }
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The kinds of resource a resource repository holds.
	/// </summary>
	public enum ResourceType
	{
		Template,
		Settings,
		DeviceSettings = Settings,
		Logo
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A repository of templates and settings, looked up by name.
	/// </summary>
	public interface IResourceRepository
	{
		string Name { get; }

		/// <summary>Throws ResourceLookUpException when the resource is missing.</summary>
		byte[] LookUp(ResourceType type, string name);
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class ResourceLookUpException : Exception
	{
		public ResourceLookUpException(string message)
			: base(message)
		{
		}

		protected ResourceLookUpException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A job as a job source lists it: its template and settings in the source's repository.
	/// </summary>
	[Serializable]
	public class Job
	{
		public string Name { get; set; }

		public string TemplateName { get; set; }

		public string SettingsName { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Serves jobs to a set of devices from one resource repository.
	/// </summary>
	public interface IJobSource
	{
		IEnumerable Nodes { get; }

		Guid ResourceRepositoryID { get; }

		/// <summary>Null when the source does not know the job.</summary>
		Job GetJobInfo(string jobID);
	}

	//-------------------------------------------------------------------------
	public interface IJobInstance
	{
		string Image { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A job with its template image and settings resolved.
	/// </summary>
	[Serializable]
	public class JobInstance : IJobInstance
	{
		public JobInstance()
		{
		}

		public JobInstance(Job job)
		{
			Name = job.Name;
			TemplateName = job.TemplateName;
			SettingsName = job.SettingsName;
		}

		public string Name { get; set; }

		public string TemplateName { get; set; }

		public string SettingsName { get; set; }

		public string Image { get; set; }

		public string Settings { get; set; }
	}

	//-------------------------------------------------------------------------
	public interface IMachineSpecificJob
	{
		string Image { get; set; }

		IDictionary Properties { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// One device's copy of a job, with that device's job data properties.
	/// </summary>
	[Serializable]
	public class MachineSpecificJob : JobInstance, IMachineSpecificJob
	{
		public MachineSpecificJob(IJobInstance job)
		{
			JobInstance instance = job as JobInstance;
			if (instance != null)
			{
				Name = instance.Name;
				TemplateName = instance.TemplateName;
				SettingsName = instance.SettingsName;
				Settings = instance.Settings;
			}
			Image = job.Image;
			Properties = new Hashtable();
		}

		public IDictionary Properties { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// One user prompt: named values, so that it survives the trip to a device and back.
	/// </summary>
	[Serializable]
	public class InputInfo
	{
		readonly Hashtable _properties = new Hashtable();

		/// <summary>Null when the key is absent.</summary>
		public string GetProperty(string key)
		{
			return _properties[key] as string;
		}

		public void SetProperty(string key, string value)
		{
			_properties[key] = value;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Typed access to a prompt's name, current value and use-default flag.
	/// </summary>
	public class UserInputInfo
	{
		const string KEY_NAME = "Name";
		const string KEY_CURRENT_VALUE = "CurrentValue";
		const string KEY_USE_DEFAULT = "UseDefault";

		protected InputInfo info;

		public UserInputInfo()
			: this(new InputInfo())
		{
		}

		public UserInputInfo(InputInfo info)
		{
			this.info = info;
		}

		public string Name
		{
			get { return info.GetProperty(KEY_NAME); }
			set { info.SetProperty(KEY_NAME, value); }
		}

		public string CurrentValue
		{
			get { return info.GetProperty(KEY_CURRENT_VALUE); }
			set { info.SetProperty(KEY_CURRENT_VALUE, value); }
		}

		public bool UseDefault
		{
			get { return info.GetProperty(KEY_USE_DEFAULT) == bool.TrueString; }
			set { info.SetProperty(KEY_USE_DEFAULT, value.ToString()); }
		}

		public InputInfo InputInfo
		{
			get { return info; }
		}
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class SystemLogBookRecord
	{
		readonly DateTime _dateTime;
		readonly string _username;
		readonly string _accountID;
		readonly string _operation;
		readonly string _target;
		readonly string _description;
		readonly string _customViewerURI;
		readonly string _customDetails;

		public SystemLogBookRecord(DateTime dateTime, string username, string accountID, string operation,
		                           string target, string description, string customViewerURI, string customDetails)
		{
			_dateTime = dateTime;
			_username = username;
			_accountID = accountID;
			_operation = operation;
			_target = target;
			_description = description;
			_customViewerURI = customViewerURI;
			_customDetails = customDetails;
		}

		public DateTime DateTime { get { return _dateTime; } }

		public string Username { get { return _username; } }

		public string AccountID { get { return _accountID; } }

		public string Operation { get { return _operation; } }

		public string Target { get { return _target; } }

		public string Description { get { return _description; } }

		public string CustomViewerURI { get { return _customViewerURI; } }

		public string CustomDetails { get { return _customDetails; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A cursor over a log book's records, oldest first.
	/// </summary>
	public interface ISystemLogReader
	{
		/// <summary>The next records, at most max; empty at the end.</summary>
		SystemLogBookRecord[] Read(int max);
	}

	//-------------------------------------------------------------------------
	public interface ISystemLogBook
	{
		string Name { get; }

		bool Enabled { get; set; }

		string[] EventIDs { get; set; }

		/// <summary>A new cursor at the first record on each read.</summary>
		ISystemLogReader Reader { get; }
	}

	//-------------------------------------------------------------------------
	public interface ISystemLogBookManager
	{
		IEnumerable Instances { get; }

		ISystemLogBook LookUp(string name);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A source of job data: data items (columns) per job id (rows).
	/// </summary>
	public interface IRemoteDataSource
	{
		string Name { get; }

		string URI { get; }

		string[] DataItems { get; }

		string[] GetAvailableJobIDs();

		IDictionary GetData(string jobID, string[] dataItems);
	}

	//-------------------------------------------------------------------------
	public interface IWritableRemoteDataSourceProvider
	{
		void AddDataItem(string name, string defaultValue, ushort maxLength);

		void RemoveDataItem(string name);

		void SetData(string jobID, IDictionary data);

		void Remove(string jobID);
	}

	//-------------------------------------------------------------------------
	public interface IDataManager
	{
		IEnumerable Instances { get; }

		IRemoteDataSource Lookup(string name);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The job sources of the service program ("Job Source Manager").
	/// </summary>
	public interface IJobSourceManager
	{
		IJobSource[] JobSources { get; }

		/// <summary>The source that serves the device, or null.</summary>
		IJobSource LookUp(Devices.INode node);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The resource repositories of the service program ("Resource Repository Manager").
	/// </summary>
	public interface IResourceRepositoryManager
	{
		/// <summary>Null when there is no such repository.</summary>
		IResourceRepository Lookup(Guid id);

		/// <summary>Null when there is no such repository.</summary>
		IResourceRepository Lookup(string name);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Reads and fills in the data of job images ("Job Data Manager").
	/// </summary>
	public interface IJobDataManager
	{
		/// <summary>The user prompts of the images; an image without prompts adds none.</summary>
		InputInfo[] GetUserInputInfo(string[] itfs);

		/// <summary>The image with the prompts' current values written in.</summary>
		string SetUserInputData(string itf, InputInfo[] userInput);

		/// <summary>The image with its references resolved against the repository path.</summary>
		string ResolveImageData(string repositoryPath, string jobName, string itf, IErrorLog errorLog);
	}
}
