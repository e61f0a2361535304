/*
 * GetXml writes each entry as a Property element carrying its key and assembly-qualified type;
 * SetXml reverses this, loading each named type and parsing the text with that type's
 * TypeDescriptor converter. Both directions use invariant-culture text, so a value written under
 * one locale reads back the same under another.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Xml;

namespace GARMETEC.NGW.Services.Settings
{
	/// <summary>
	/// A dictionary as one XML element and back. Each value keeps its type: a scalar is written
	/// with its type converter, an array item by item.
	/// &lt;Properties&gt;&lt;Property name="ColumnWidths" type="System.Int32[], ..."&gt;&lt;Item&gt;60&lt;/Item&gt;&lt;/Property&gt;&lt;/Properties&gt;
	/// </summary>
	public static class DictionaryPersistence
	{
		public static string GetXml(IDictionary properties)
		{
			StringWriter sw = new StringWriter();
			using (XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				writer.WriteStartElement(ROOT);
				foreach (DictionaryEntry entry in properties)
				{
					writer.WriteStartElement(PROPERTY);
					// Keys are written as strings, so they read back as strings whatever their
					// original type.
					writer.WriteAttributeString(NAME, entry.Key.ToString());
					// A null value is written without a type and read back as null.
					if (entry.Value != null)
					{
						Type type = entry.Value.GetType();
						writer.WriteAttributeString(TYPE, type.AssemblyQualifiedName);
						if (type.IsArray)
						{
							foreach (object item in (Array)entry.Value)
								writer.WriteElementString(ITEM, ToText(item, type.GetElementType()));
						}
						else
						{
							writer.WriteString(ToText(entry.Value, type));
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			return sw.ToString();
		}

		/// <summary>
		/// The ref lets a null dictionary be replaced by a new ListDictionary; entries named in the
		/// XML are overwritten and the rest are kept.
		/// </summary>
		public static void SetXml(string xml, ref IDictionary properties)
		{
			if (properties == null)
				properties = new ListDictionary();

			XmlDocument doc = new XmlDocument();
			// With no resolver, external entities and DTDs referenced by the text are not fetched.
			doc.XmlResolver = null;
			doc.LoadXml(xml);

			foreach (XmlElement property in doc.DocumentElement.SelectNodes(PROPERTY))
			{
				object value = null;
				string typeName = property.GetAttribute(TYPE);
				if (typeName.Length > 0)
				{
					// An unknown type throws; entries set before it stay in the dictionary.
					Type type = Type.GetType(typeName, true);
					if (type.IsArray)
					{
						XmlNodeList items = property.SelectNodes(ITEM);
						// The array is sized from the Item count, and each item is converted with
						// the element type's converter.
						Array array = Array.CreateInstance(type.GetElementType(), items.Count);
						for (int i = 0; i < items.Count; i++)
							array.SetValue(FromText(items[i].InnerText, type.GetElementType()), i);
						value = array;
					}
					else
					{
						value = FromText(property.InnerText, type);
					}
				}
				properties[property.GetAttribute(NAME)] = value;
			}
		}

		private static string ToText(object value, Type type)
		{
			return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
		}

		private static object FromText(string text, Type type)
		{
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}

		private const string ROOT = "Properties";
		private const string PROPERTY = "Property";
		private const string ITEM = "Item";
		private const string NAME = "name";
		private const string TYPE = "type";
	}
}
