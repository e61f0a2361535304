using System.Xml;
using System.IO;

namespace GARMETEC.NGW.Services.Settings
{
	/// <summary>
	/// Saves and loads xml documents.
	/// </summary>
	public interface IXmlDocumentPersister
	{
		/// <summary>
		/// Implementations read or write a whole document through the given stream.
		/// </summary>
		XmlDocument Load(Stream s);
		void Save(XmlDocument doc, Stream s);
	}
}
