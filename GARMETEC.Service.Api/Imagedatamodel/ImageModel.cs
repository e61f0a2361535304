using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;

using GARMETEC.Service.Api;

namespace GARMETEC.NGW.Imagedatamodel
{
	/// <summary>
	/// A printed image: the fields laid out on it.
	/// </summary>
	public interface IImage
	{
		/// <summary>
		/// Gets the fields in drawing order, bottom first.
		/// </summary>
		IEnumerable<IField> Fields { get; }
	}

	/// <summary>
	/// Where an image resolves the relative file names of its fields.
	/// </summary>
	public interface IImageLoadContext
	{
		/// <summary>
		/// Gets or sets the folder (a repository path) that relative file names are resolved
		/// against; empty when they are full paths.
		/// </summary>
		string DefaultLocation { get; set; }
	}

	/// <summary>
	/// A field of an image.
	/// </summary>
	public interface IField
	{
		string Name { get; }

		/// <summary>
		/// Gets or sets where the field lies on the image, in HIMETRIC units (0.01 mm).
		/// </summary>
		Rectangle Bounds { get; set; }
	}

	/// <summary>
	/// A field that prints a picture file.
	/// </summary>
	public interface ILogoField : IField
	{
		/// <summary>
		/// Gets or sets the picture's file name, relative to the image's default location or full.
		/// </summary>
		string FileName { get; set; }

		/// <summary>
		/// Gets the picture's path: the file name resolved against the image's default location.
		/// </summary>
		string FilePath { get; }
	}

	/// <summary>
	/// Reads and writes images in their XML form (layout version 1):
	/// <code>
	/// &lt;Image Version="1" DefaultLocation="folder"&gt;
	///   &lt;Fields&gt;
	///     &lt;Field Name="Batch" X="1000" Y="1000" Width="5000" Height="1000" /&gt;
	///     &lt;LogoField Name="Logo" X="1000" Y="2500" Width="3000" Height="3000" FileName="logo.bmp" /&gt;
	///   &lt;/Fields&gt;
	/// &lt;/Image&gt;
	/// </code>
	/// Positions and sizes are HIMETRIC units. What the model does not know is written back as it was read.
	/// </summary>
	public sealed class IdmSerializer
	{
		private IdmSerializer()
		{
		}

		/// <param name="sc">Services of the caller's host.</param>
		/// <param name="xml">The image's XML.</param>
		public static IImage ReadXml( ISystemServiceContainer sc, string xml )
		{
			return new Version1.Image( XDocument.Parse( xml ) );
		}

		public static string WriteXML( IImage image )
		{
			return ((Version1.Image) image).Document.ToString();
		}
	}
}

namespace GARMETEC.NGW.Imagedatamodel.Version1
{
	/// <summary>
	/// An image over its XML document; its fields read and change the document's elements.
	/// </summary>
	public class Image : IImage, IImageLoadContext
	{
		public Image( XDocument document )
		{
			m_Document	= document;
			XElement fields	= document.Root.Element( "Fields" );
			if ( fields == null )
				return;
			foreach ( XElement element in fields.Elements() )
			{
				if ( element.Name == "LogoField" )
					m_Fields.Add( new LogoField( this, element ) );
				else
					m_Fields.Add( new Field( element ) );
			}
		}

		public XDocument Document
		{
			get
			{
				return m_Document;
			}
		}

		public IEnumerable<IField> Fields
		{
			get
			{
				return m_Fields;
			}
		}

		public string DefaultLocation
		{
			get
			{
				return (string) m_Document.Root.Attribute( "DefaultLocation" ) ?? string.Empty;
			}

			set
			{
				m_Document.Root.SetAttributeValue( "DefaultLocation", value );
			}
		}

		private XDocument m_Document;
		private List<IField> m_Fields	= new List<IField>();
	}

	/// <summary>
	/// A field over its XML element.
	/// </summary>
	public class Field : IField
	{
		public Field( XElement element )
		{
			m_Element	= element;
		}

		public string Name
		{
			get
			{
				return (string) m_Element.Attribute( "Name" ) ?? string.Empty;
			}
		}

		public Rectangle Bounds
		{
			get
			{
				return new Rectangle( Read( "X" ), Read( "Y" ), Read( "Width" ), Read( "Height" ) );
			}

			set
			{
				m_Element.SetAttributeValue( "X", value.X );
				m_Element.SetAttributeValue( "Y", value.Y );
				m_Element.SetAttributeValue( "Width", value.Width );
				m_Element.SetAttributeValue( "Height", value.Height );
			}
		}

		public override string ToString()
		{
			return Name;
		}

		protected XElement Element
		{
			get
			{
				return m_Element;
			}
		}

		private int Read( string attribute )
		{
			return (int?) m_Element.Attribute( attribute ) ?? 0;
		}

		private XElement m_Element;
	}

	/// <summary>
	/// A logo field over its XML element.
	/// </summary>
	public class LogoField : Field, ILogoField
	{
		public LogoField( IImageLoadContext image, XElement element ) : base( element )
		{
			m_Image	= image;
		}

		public string FileName
		{
			get
			{
				return (string) Element.Attribute( "FileName" ) ?? string.Empty;
			}

			set
			{
				Element.SetAttributeValue( "FileName", value );
			}
		}

		public string FilePath
		{
			get
			{
				string location	= m_Image.DefaultLocation;
				return ( location.Length == 0 || FileName.Length == 0 ) ? FileName : System.IO.Path.Combine( location, FileName );
			}
		}

		private IImageLoadContext m_Image;
	}
}
