/*
 * Builds a JobInstance from a job by loading its template (ITF) and its device settings from a
 * resource repository as XML. Lookup failures are written to the supplied error log and replaced
 * by an empty string rather than thrown.
 */
using System.IO;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.NGW.Services.General;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Utilities;

namespace GARMETEC.Service.Devices
{
	internal static class JobBuilder
	{
		public static JobInstance GetJob(Job job, IResourceRepository repository, IErrorLog errLog)
		{
			JobInstance jobInstance = new JobInstance(job);

			// The template and settings names are read from the JobInstance built from the job.
			// The job's name is passed along as the job id for image resolution.
			jobInstance.Image = GetITF(job.Name, jobInstance.TemplateName, repository, errLog);
			jobInstance.Settings = GetSettings(jobInstance.SettingsName, repository, errLog);
			return jobInstance;
		}

		private static string GetITF(string jobID, string itfName, IResourceRepository repository, IErrorLog errLog)
		{
			try
			{
				// get ITF
				byte[] itfData = repository.LookUp(ResourceType.Template, itfName);
				string itfXml = XmlUtils.GetXml(itfData);
				
				// the ITF might have some directories in it , make changed too that
				string repositoryPath  = GARMETEC.NGC.Interfaces.Utilities.IO.Path.MakeRepositoryPath(repository.Name);

				// Image data is resolved against the repository's path, so references inside the
				// template are made relative to that repository.
				return ConnectivityClient.Service.JobDataManager.ResolveImageData
					(repositoryPath, jobID, itfXml, errLog);
			}
			catch (ResourceLookUpException)
			{
				errLog.Add(CmdMsg.Error(RemotableResourceManager.Instance, "Error_Respository_Resource_Missing", itfName, repository.Name));
				return string.Empty;
			}
			catch
			{
				// Any other failure is logged as an unknown remote data source error and yields an
				// empty image. This includes an absent connectivity service, which ends in a null
				// dereference.
				errLog.Add(CmdMsg.Error(RemotableResourceManager.Instance, "Error_RemoteDataSource_Unknown"));
				return string.Empty;
			}
		}

		private static string GetSettings(string settingsName, IResourceRepository repository, IErrorLog errLog)
		{
			// An empty or null settings name means no settings. It returns empty without touching
			// the repository or the log.
			if (settingsName == null || settingsName.Length == 0)
				return string.Empty;
			try
			{
				// get settings
				byte[] settingsData = repository.LookUp(ResourceType.DeviceSettings, settingsName);
				// Only a missing resource is caught here. Other errors from the lookup or the XML
				// conversion propagate to GetJob's caller.
				return XmlUtils.GetXml(settingsData);
			}
			catch (ResourceLookUpException)
			{
				// this is more a warning but the log does not support warning.
				errLog.Add(CmdMsg.Error(RemotableResourceManager.Instance, "Error_Respository_Resource_Missing", settingsName, repository.Name));
				return string.Empty;
			}
		}
	}
}
