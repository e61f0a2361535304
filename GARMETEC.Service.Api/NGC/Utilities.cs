/*
 * Helpers for command code: a remotable adapter over the global resource strings, a thread-safe
 * error log, read-only access to the logo files of resource repositories through repository paths,
 * and an array membership test. Repository reads go through ConnectivityClient.Service, so Service
 * must already be set, in process or by Connect, before Exists or Open is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GARMETEC.LocalisationServices;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Utilities;

namespace GARMETEC.NGC.Interfaces.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The global resource strings, usable across remoting.
	/// </summary>
	public class RemotableResourceManager : MarshalByRefObject, IResourceManager
	{
		static readonly RemotableResourceManager _instance = new RemotableResourceManager();

		public static RemotableResourceManager Instance
		{
			get { return _instance; }
		}

		public string GetString(string resourceID, CultureInfo language)
		{
			return GlobalResourceManager.GetString(language, resourceID);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class ErrorLog : IErrorLog
	{
		readonly List<ICmdMsg> _messages = new List<ICmdMsg>();

		public void Add(ICmdMsg msg)
		{
			// Each member locks the list, so commands on several threads may add messages while
			// others count or read them.
			lock (_messages)
				_messages.Add(msg);
		}

		public int Count(CmdMsgType type)
		{
			lock (_messages)
				return _messages.FindAll(delegate(ICmdMsg m) { return m.Type == type; }).Count;
		}

		public ICmdMsg[] Messages
		{
			get
			{
				// A copy is returned so callers can iterate it while messages are still being
				// added.
				lock (_messages)
					return _messages.ToArray();
			}
		}
	}
}

namespace GARMETEC.NGC.Interfaces.Utilities.IO
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Paths of files in resource repositories: "repository://{repository}/{file}". The files are
	/// the repository's logo resources, found through the service program's repository manager.
	/// </summary>
	public static class Path
	{
		const string SCHEME = "repository://";

		public static string MakeRepositoryPath(string repositoryName)
		{
			return SCHEME + repositoryName + "/";
		}

		public static bool IsRepositoryFile(string path)
		{
			return path.StartsWith(SCHEME, StringComparison.OrdinalIgnoreCase) && path.IndexOf('/', SCHEME.Length) > SCHEME.Length;
		}

		public static bool Exists(string path)
		{
			try
			{
				return Read(path) != null;
			}
			catch (ResourceLookUpException)
			{
				// Only the lookup exception counts as absent, and other exceptions still
				// propagate.
				return false;
			}
		}

		/// <summary>Only FileMode.Open and FileAccess.Read are served.</summary>
		public static Stream Open(string path, FileMode mode, FileAccess access)
		{
			if (mode != FileMode.Open || access != FileAccess.Read)
				throw new NotSupportedException("Repository files are read-only.");
			byte[] data = Read(path);
			if (data == null)
				throw new FileNotFoundException("No such repository file.", path);
			// The stream is read-only and wraps the returned bytes directly.
			return new MemoryStream(data, false);
		}

		static byte[] Read(string path)
		{
			if (!IsRepositoryFile(path))
				return null;
			int slash = path.IndexOf('/', SCHEME.Length);
			string repositoryName = path.Substring(SCHEME.Length, slash - SCHEME.Length);
			string fileName = path.Substring(slash + 1);
			IResourceRepository repository = ConnectivityClient.Service.ResourceRepositoryManager.Lookup(repositoryName);
			if (repository == null)
				return null;
			// A null from either lookup makes Exists return false and makes Open throw
			// FileNotFoundException.
			return repository.LookUp(ResourceType.Logo, fileName);
		}
	}
}

namespace GARMETEC.NGC.Interfaces.Private.Utilities
{
	//-------------------------------------------------------------------------
	public static class ArrayUtils
	{
		public static bool Contains(Array array, object value)
		{
			return array != null && Array.IndexOf(array, value) >= 0;
		}
	}
}
