using System.IO;
using System.Xml;

namespace GARMETEC.NGW.Services.General
{
	//-------------------------------------------------------------------------
	public static class XmlUtils
	{
		/// <summary>
		/// The text of an XML document's bytes, decoded by its byte order mark or declared encoding.
		/// </summary>
		public static string GetXml(byte[] data)
		{
			using (XmlReader reader = XmlReader.Create(new MemoryStream(data)))
			{
				reader.MoveToContent();
				XmlDocument doc = new XmlDocument();
				doc.Load(reader);
				return doc.OuterXml;
			}
		}
	}
}
