/*
 * Turns an XML file of prompt definitions in a given directory into JobDataInputInfo objects that
 * are used as extra job-data prompts. Read looks for DynamicPrompts.xml. When that file is
 * missing, it writes the embedded default prompts as DynamicPrompts.Example.xml beside it, but
 * only if that file is absent too, and returns an empty array. FromXml parses the document, maps
 * the child elements of each Property element onto a JobDataInputInfo and keeps only the entries
 * that pass IsValid. Any exception along the way, whether from I/O or malformed XML, is logged and
 * yields an empty array, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Control.MachineGroupSelectManager.Properties;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
    /// <summary>
    /// Loads the place it is instructed to read the properties from and
    /// exposes those properties as JobDataInputInfo instances.
    /// <remarks>On failure while reading content, an empty collection of InputInfo will be returned.
    /// Errors reading/writing to specified directory will not be reported</remarks>
    /// </summary>
    static class DynamicPromptProperties
    {
        private const string DYNAMIC_PROMPT_FILE = "DynamicPrompts.xml";
        private const string DYNAMIC_PROMPT_EXAMPLE_FILE = "DynamicPrompts.Example.xml";

        /// <summary>
        /// Reads the properties from the dynamic prompts file in the specified directory.
        /// </summary>
        /// <param name="dirName">specified directory</param>
        public static JobDataInputInfo[] Read(string dirName)
        {
            String fileName = Path.Combine(dirName, DYNAMIC_PROMPT_FILE);
            try
            {
                // Only the exact DynamicPrompts.xml name is loaded and the example file is never
                // read back, so a user must copy or rename it before its prompts take effect.
                if (File.Exists(fileName))
                {
                    string xml = File.ReadAllText(fileName);
                    return FromXml(xml);
                }
                else
                {
                    string exampleFileName = Path.Combine(dirName, DYNAMIC_PROMPT_EXAMPLE_FILE);
                    if (!File.Exists(exampleFileName))
                    {
                        File.WriteAllText(exampleFileName, Resources.Default_Prompts);
                    }
                    return new JobDataInputInfo[0];
                }
            }
            catch (Exception e)
            {
                _log.Error("DynamicPromptProperties: Cannot read dynamic prompts file: '" + fileName + "'.", e);
                return new JobDataInputInfo[0];
            }
        }

        private static JobDataInputInfo[] FromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Clearing the resolver stops LoadXml from fetching external DTDs or entities that the
            // document references.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList props = doc.SelectNodes("/DynamicPromptProperties/Property");
            if (props == null) return new JobDataInputInfo[0];

            List<JobDataInputInfo> items = new List<JobDataInputInfo>();
            foreach (XmlNode node in props)
            {
                JobDataInputInfo item = new JobDataInputInfo();
                item.Name = InnerText(node, "Name");
                // DefaultValue is stored as the current value, and UseDefault is set on every
                // entry read from the file.
                item.CurrentValue = InnerText(node, "DefaultValue");
                item.ProgrammaticPropertyName = InnerText(node, "ProgrammaticName");
                item.ProgrammaticPropertyTypeName = InnerText(node, "ProgrammaticType");
                item.UseDefault = true;
                // InnerText returns an empty string for a missing child element, so a Property
                // lacking Name, ProgrammaticName or ProgrammaticType is dropped silently, while an
                // empty DefaultValue is allowed.
                if (IsValid(item)) items.Add(item);
            }
            return items.ToArray();
        }

        private static bool IsValid(JobDataInputInfo item)
        {
            if (item.Name.Length == 0) return false;
            if (item.ProgrammaticPropertyName.Length == 0) return false;
            if (item.ProgrammaticPropertyTypeName.Length == 0) return false;
            return true;
        }

        private static string InnerText(XmlNode parent, string childNodeName)
        {
            XmlNode node = parent.SelectSingleNode(childNodeName);
            return node == null ? String.Empty : node.InnerText;
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(DynamicPromptProperties));
    }
}
