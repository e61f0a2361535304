// Part of the service program stand-in: the "Resource Repository Manager" system service. Each
// repository is a folder under <settings folder>/Repositories, named after the repository, and its
// resources (logos, templates, settings) are the files in that folder. A repository's id is derived
// from its name.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Core.Utilities;

namespace ServiceHost
{
	public class ResourceRepositories : MarshalByRefObject, IResourceRepositoryManager
	{
		public static string Folder
		{
			get { return Path.Combine(NGWEnvironment.SettingsPath, "Repositories"); }
		}

		public IResourceRepository Lookup(Guid id)
		{
			if (Directory.Exists(Folder))
				foreach (string folder in Directory.GetDirectories(Folder))
					if (ResourceRepository.IdOf(Path.GetFileName(folder)) == id)
						return new ResourceRepository(folder);
			return null;
		}

		public IResourceRepository Lookup(string name)
		{
			string folder = Path.Combine(Folder, name);
			return Directory.Exists(folder) ? new ResourceRepository(folder) : null;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	public class ResourceRepository : MarshalByRefObject, IResourceRepository
	{
		readonly string _folder;

		public ResourceRepository(string folder)
		{
			_folder = folder;
		}

		/// <summary>The id of the repository of that name.</summary>
		public static Guid IdOf(string name)
		{
			using (MD5 md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
		}

		public Guid ID
		{
			get { return IdOf(Name); }
		}

		public string Name
		{
			get { return Path.GetFileName(_folder); }
		}

		public byte[] LookUp(ResourceType type, string name)
		{
			string file = Path.Combine(_folder, name);
			if (!File.Exists(file))
				throw new ResourceLookUpException(string.Format("Repository '{0}' has no {1} '{2}'.", Name, type, name));
			return File.ReadAllBytes(file);
		}
	}
}
