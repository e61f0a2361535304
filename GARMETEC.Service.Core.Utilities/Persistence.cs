/*
 * Support types for core services: converting a dictionary to and from an XML fragment whose root
 * name the caller picks, an error-or-warning event for the service's own logs, and a forward-only
 * stream wrapper that counts the bytes written. The XML helpers reuse DictionaryPersistence's
 * format and only rename or check the root element.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using GARMETEC.NGW.Services.Settings;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Core.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// A dictionary as an XML fragment with a root of the caller's choice, values keeping their types
	/// (the format of DictionaryPersistence).
	/// </summary>
	public static class CoreDictionaryPersistence
	{
		public static string GetXml(string root, IDictionary properties)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(DictionaryPersistence.GetXml(properties));
			XmlElement element = doc.CreateElement(root);
			// Appending a child moves it out of the old root, so the loop ends once that root is
			// empty. The old root's attributes, if any, are not copied to the new element.
			while (doc.DocumentElement.HasChildNodes)
				element.AppendChild(doc.DocumentElement.FirstChild);
			return element.OuterXml;
		}

		/// <summary>Adds the fragment's values to the dictionary, made when null.</summary>
		public static void SetXml(string root, string xml, ref IDictionary properties)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// Only the root name is checked here, and then the unchanged text is handed to
			// DictionaryPersistence.
			if (doc.DocumentElement.Name != root)
				throw new FormatException(string.Format("Expected <{0}>, found <{1}>.", root, doc.DocumentElement.Name));
			DictionaryPersistence.SetXml(xml, ref properties);
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// An error or warning raised inside the service program for its own logs.
	/// </summary>
	public class LocalErrorOrWarningEvent : EventBase
	{
		readonly ICmdMsg _message;
		readonly ICmdMsg[] _details;
		readonly string _sourceName;

		public LocalErrorOrWarningEvent(ICmdMsg message, ICmdMsg[] details, string sourceName, IPublisher publisher)
			: base("ErrorOrWarning", publisher)
		{
			_message = message;
			// A null details array becomes an empty one, so Details never returns null.
			_details = details ?? new ICmdMsg[0];
			_sourceName = sourceName;
		}

		public ICmdMsg Message { get { return _message; } }

		public ICmdMsg[] Details { get { return _details; } }

		public string SourceName { get { return _sourceName; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A stream that counts the bytes written through it.
	/// </summary>
	public class PositionStream : Stream
	{
		readonly Stream _inner;
		long _bytesWritten;

		public PositionStream(Stream inner)
		{
			_inner = inner;
		}

		public long BytesWritten
		{
			get { return _bytesWritten; }
		}

		public override bool CanRead { get { return _inner.CanRead; } }

		/// <summary>
		/// Seek, Length and Position are refused, so the written-byte count is the only position
		/// the wrapper reports.
		/// </summary>
		public override bool CanSeek { get { return false; } }

		public override bool CanWrite { get { return _inner.CanWrite; } }

		public override long Length { get { throw new NotSupportedException(); } }

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			_inner.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _inner.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_inner.Write(buffer, offset, count);
			// The count grows only after the inner write returns, so a write that throws adds
			// nothing.
			_bytesWritten += count;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			// Disposing the wrapper also disposes the inner stream, so a stream that is still
			// needed must not be wrapped.
			if (disposing)
				_inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
