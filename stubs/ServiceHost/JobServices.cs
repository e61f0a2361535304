// Part of the service program stand-in: the services behind a job selection. The "Job Source Manager"
// (job sources: the devices each serves, and job id -> template and settings names in a resource
// repository, read from JobSources.xml in the host's settings folder on each use), the "Job Data
// Manager" (a template's user prompts, <Prompts><Prompt Name=".." CurrentValue=".." /></Prompts> in the
// image's XML, and the answers written back into them) and the storage location of each system service
// (a folder of its own under the host's settings folder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using GARMETEC.NGW.Imagedatamodel;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	/// <summary>
	/// The job sources of JobSources.xml:
	/// &lt;JobSources&gt;&lt;JobSource Repository="Main"&gt;&lt;Device Name="P1" /&gt;
	/// &lt;Job ID="J1" Template="J1.xml" Settings="Fast.xml" /&gt;&lt;/JobSource&gt;&lt;/JobSources&gt;
	/// </summary>
	public class JobSourceManager : MarshalByRefObject, IJobSourceManager
	{
		public static string File
		{
			get { return Path.Combine(ConfigurationStore.Folder, "JobSources.xml"); }
		}

		public IJobSource[] JobSources
		{
			get
			{
				List<IJobSource> sources = new List<IJobSource>();
				if (System.IO.File.Exists(File))
					foreach (XElement source in XDocument.Load(File).Root.Elements("JobSource"))
						sources.Add(new JobSource(source));
				return sources.ToArray();
			}
		}

		public IJobSource LookUp(INode node)
		{
			foreach (IJobSource source in JobSources)
				foreach (INode served in source.Nodes)
					if (served == node)
						return source;
			return null;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	public class JobSource : IJobSource
	{
		readonly XElement _source;

		public JobSource(XElement source)
		{
			_source = source;
		}

		public string Repository
		{
			get { return (string)_source.Attribute("Repository"); }
		}

		/// <summary>The devices of the names listed that exist.</summary>
		public IEnumerable Nodes
		{
			get
			{
				List<INode> nodes = new List<INode>();
				foreach (XElement device in _source.Elements("Device"))
				{
					INode node = ConnectivityClient.Service.NodeManager.LookUp((string)device.Attribute("Name"));
					if (node != null)
						nodes.Add(node);
				}
				return nodes;
			}
		}

		public Guid ResourceRepositoryID
		{
			get { return ResourceRepository.IdOf(Repository); }
		}

		public IEnumerable<Job> Jobs
		{
			get
			{
				foreach (XElement job in _source.Elements("Job"))
					yield return new Job { Name = (string)job.Attribute("ID"), TemplateName = (string)job.Attribute("Template"), SettingsName = (string)job.Attribute("Settings") };
			}
		}

		public Job GetJobInfo(string jobID)
		{
			foreach (Job job in Jobs)
				if (job.Name == jobID)
					return job;
			return null;
		}
	}

	/// <summary>Each attribute of a template's &lt;Prompt&gt; is a property of its InputInfo.</summary>
	public class JobDataManager : MarshalByRefObject, IJobDataManager
	{
		/// <summary>The prompts of the images, each name once (the images of one job, one a device, share them).</summary>
		public InputInfo[] GetUserInputInfo(string[] itfs)
		{
			List<InputInfo> infos = new List<InputInfo>();
			List<string> names = new List<string>();
			foreach (string itf in itfs)
			{
				if (itf == null)
					continue;
				foreach (XElement prompt in Prompts(Read(itf)))
				{
					if (names.Contains((string)prompt.Attribute("Name")))
						continue;
					names.Add((string)prompt.Attribute("Name"));
					InputInfo info = new InputInfo();
					foreach (XAttribute attribute in prompt.Attributes())
						info.SetProperty(attribute.Name.LocalName, attribute.Value);
					infos.Add(info);
				}
			}
			return infos.ToArray();
		}

		public string SetUserInputData(string itf, InputInfo[] userInput)
		{
			if (itf == null)
				return null;
			IImage image = Read(itf);
			foreach (XElement prompt in Prompts(image))
				foreach (InputInfo input in userInput)
				{
					UserInputInfo answer = new UserInputInfo(input);
					if (answer.Name == (string)prompt.Attribute("Name"))
						prompt.SetAttributeValue("CurrentValue", answer.CurrentValue);
				}
			return IdmSerializer.WriteXML(image);
		}

		/// <summary>Relative file names of the image resolve in the repository, unless it names its own folder.</summary>
		public string ResolveImageData(string repositoryPath, string jobName, string itf, IErrorLog errorLog)
		{
			IImage image = Read(itf);
			IImageLoadContext context = (IImageLoadContext)image;
			if (context.DefaultLocation.Length == 0)
				context.DefaultLocation = repositoryPath;
			return IdmSerializer.WriteXML(image);
		}

		static IImage Read(string itf)
		{
			return IdmSerializer.ReadXml(null, itf);
		}

		static IEnumerable<XElement> Prompts(IImage image)
		{
			return ((GARMETEC.NGW.Imagedatamodel.Version1.Image)image).Document.Root.Elements("Prompts").Elements("Prompt");
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>Each system service's own folder, under the host's settings folder, named after the service.</summary>
	class StorageLocation : IStorageLocation
	{
		public string GetLocation(ISystemService service)
		{
			return Directory.CreateDirectory(Path.Combine(ConfigurationStore.Folder, service.Name)).FullName;
		}
	}
}
