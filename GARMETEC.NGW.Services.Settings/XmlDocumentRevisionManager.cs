using System;
using System.IO;
using System.Xml;

namespace GARMETEC.NGW.Services.Settings
{
	/// <summary>
	/// Stores XML documents in the application data folder and keeps earlier revisions of each
	/// file ("name.1" the newest), so that a damaged current file can be recovered.
	/// </summary>
	public class XmlDocumentRevisionManager
	{
		private XmlDocumentRevisionManager() {}

		public static XmlDocumentRevisionManager Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// The per-user application data folder (on Mono $XDG_CONFIG_HOME, else ~/.config).
		/// </summary>
		public string ApplicationDataPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GARMETEC"); }
		}

		/// <summary>
		/// Throws when the file is missing or does not parse.
		/// </summary>
		public XmlDocument GetCurrent(string filename)
		{
			return Load(Path.Combine(ApplicationDataPath, filename));
		}

		/// <summary>
		/// The newest earlier revision that parses, or null when there is none.
		/// </summary>
		public XmlDocument GetMostRecentGoodRevision(string filename)
		{
			string path = Path.Combine(ApplicationDataPath, filename);
			for (int i = 1; i <= MAX_REVISIONS; i++)
			{
				try
				{
					return Load(RevisionPath(path, i));
				}
				catch (Exception)
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the document as the current file; the file it replaces becomes revision 1.
		/// </summary>
		public void Store(XmlDocument doc, string filename)
		{
			lock (this)
			{
				Directory.CreateDirectory(ApplicationDataPath);
				string path = Path.Combine(ApplicationDataPath, filename);
				// Written aside first, so a failed write leaves the current file and its revisions as they were.
				doc.Save(path + ".new");
				if (File.Exists(path))
				{
					File.Delete(RevisionPath(path, MAX_REVISIONS));
					for (int i = MAX_REVISIONS - 1; i >= 1; i--)
					{
						if (File.Exists(RevisionPath(path, i)))
							File.Move(RevisionPath(path, i), RevisionPath(path, i + 1));
					}
					File.Move(path, RevisionPath(path, 1));
				}
				File.Move(path + ".new", path);
			}
		}

		private static XmlDocument Load(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(path);
			return doc;
		}

		private static string RevisionPath(string path, int revision)
		{
			return path + "." + revision;
		}

		private const int MAX_REVISIONS = 5;
		private static readonly XmlDocumentRevisionManager _instance = new XmlDocumentRevisionManager();
	}
}
