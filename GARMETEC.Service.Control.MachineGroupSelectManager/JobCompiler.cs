/*
 * Resolves a job for one job ID on each node. For every node it finds the job source, that
 * source's resource repository and the job info, then loads the job's template and any named
 * settings. A node where any step fails is left out of the table. The node-to-job table is built
 * lazily on first use by the node lists, GetUserInput or CreateJob, and then cached, so later
 * repository changes are not seen. GetUserInput gathers the input fields from all job templates at
 * once, and CreateJob applies the collected answers and optional job data to a fresh job for one
 * node.
 */
using System;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using System.Collections;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public class JobCompiler
	{
		private string _jobID;
		private IDictionary _jobs;
		private INode[] _groupedNodes;

		public JobCompiler(string jobID, INode[] nodes)
		{
			_jobID = jobID;
			_groupedNodes = nodes;
		}

		public string JobID
		{
			get{return _jobID;}
		}
		private IDictionary Jobs
		{
			get
			{
				// Built once, so every member works on the same set of nodes.
				if (_jobs == null)
				{
					_jobs = GetJobs(_jobID, _groupedNodes);	
				}
				return _jobs;
			}
		}
		public INode[] NodesWithoutJobs
		{
			get
			{
				ArrayList nodesWithoutJobs = new ArrayList();
				foreach (INode node in _groupedNodes)
				{
					// A node is missing from Jobs when it has no job source, no repository, no
					// job info for jobID, or its template or named settings cannot be read.
					if (!Jobs.Contains(node))
					{
						nodesWithoutJobs.Add(node);
					}
				}
				return (INode[]) nodesWithoutJobs.ToArray(typeof(INode));
			}
		}

		public INode[] NodesWithJobs
		{
			get
			{
				ArrayList nodesWithJobs = new ArrayList();
				// Hashtable order, so this order need not match the order of the nodes passed in.
				foreach (INode node in Jobs.Keys)
				{
					nodesWithJobs.Add(node);
				}
				return (INode[]) nodesWithJobs.ToArray(typeof(INode));
			}
		}
		public InputInfo[] GetUserInput()
		{
			string[] itfs = GetITFs();

			// Passing every template together gives one combined set of input fields for all
			// nodes.
			InputInfo[] userInputHolders = GARMETEC.Service.Api.Utilities.ConnectivityClient.Service.JobDataManager.GetUserInputInfo(itfs);

			return userInputHolders;
		}
		public IMachineSpecificJob CreateJob(INode node, InputInfo[] userInput, IDictionary jobData)
		{
			// Create the job and modify the ITF with the user input data
			// and any job data
			IJobInstance jobInstance = Jobs[node] as IJobInstance;
			IMachineSpecificJob job = new MachineSpecificJob(jobInstance);
			// Image is replaced by the template carrying the user's answers. Each node gets its
			// own copy.
			job.Image = GARMETEC.Service.Api.Utilities.ConnectivityClient.Service.JobDataManager.SetUserInputData(job.Image, userInput);
			// With null job data, the Properties set by MachineSpecificJob stay as they are.
			if (jobData != null)
			{
				job.Properties = jobData;
			}
			return job;
		}
		private IDictionary GetJobs(string jobid, INode[] nodes)
		{
			IDictionary jobs = new Hashtable();
			foreach (INode node in nodes)
			{
				JobInstance job = GetJob(jobid, node);
				if (job != null)
				{
					jobs[node] = job;
				}
			}
			return jobs;
		}
		private JobInstance GetJob(string jobid, INode node)
		{
			JobSourceFinder finder = new JobSourceFinder();
			IJobSource source = finder.Source(node);

			if (source == null)
				return null;

			IResourceRepository rr = GARMETEC.Service.Api.Utilities.ConnectivityClient.Service.ResourceRepositoryManager.Lookup(source.ResourceRepositoryID);

			if (rr == null)
				return null;

			Job job = source.GetJobInfo(jobid);
			
			if (job == null)
				return null;
			
			// Both lookups return null on any failure, and the node then has no job.
			string settings = GetSettings(rr, job.SettingsName);
			string itf = GetITF(job.Name, rr, job.TemplateName);
			// A settings name is optional. If SettingsName is null or "", a null settings value is
			// accepted. If SettingsName is "A" and its lookup failed, the node gets no job, just
			// as it does when the template cannot be read.
			if (itf == null || (settings == null && (job.SettingsName != null) && (job.SettingsName != "")))
				return null;


			JobInstance ji = new JobInstance();


			ji.Name = job.Name;
			ji.TemplateName = job.TemplateName;
			ji.SettingsName = job.SettingsName;
			ji.Image = itf;
			ji.Settings = settings;


			return ji;
		}
		private string GetSettings(IResourceRepository repository, string settingsName)
		{
			string result = null;
			try
			{
				// An empty or null name skips the lookup, and null is returned.
				if ((settingsName != null) && (settingsName != ""))
				{
					byte[] resultData = repository.LookUp(ResourceType.Settings, settingsName);
					result = GARMETEC.NGW.Services.General.XmlUtils.GetXml(resultData);
				}
			}
			catch (System.Exception)
			{
				// ignore it
			}
			return result;
		}

		private string GetITF(string jobName, IResourceRepository repository, string templateName)
		{
			string result = null;
			try
			{
				// This logger is handed only to ResolveImageData.
				IErrorLog logger = new GARMETEC.NGC.Interfaces.Utilities.ErrorLog();
				byte[] resultData = repository.LookUp(ResourceType.Template, templateName);
				string repositoryPath = GARMETEC.NGC.Interfaces.Utilities.IO.Path.MakeRepositoryPath(repository.Name);
				result = GARMETEC.NGW.Services.General.XmlUtils.GetXml(resultData);
				// Image data referenced by the template is resolved against this job's repository
				// path. An exception at any step leaves result null, even if the raw XML was
				// already read.
				result = GARMETEC.Service.Api.Utilities.ConnectivityClient.Service.JobDataManager.ResolveImageData(repositoryPath, jobName, result, logger);
			}
			catch (System.Exception)
			{
				// ignore it
			}
			return result;
		}

		private string[] GetITFs()
		{
			ArrayList itfs = new ArrayList();
			// Hashtable order is not defined.
			foreach (JobInstance job in Jobs.Values)
			{
				// Images come out in table order, so their positions are not tied to any
				// particular node.
				itfs.Add(job.Image);
			} 
			return (string[])itfs.ToArray(typeof(string)); 
		}
	}
}
