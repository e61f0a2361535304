using System;
using System.IO;
using System.Text;
using System.Xml;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    /// <summary>
    /// Writes a backup as one XML document holding, for each step the profile requires, the step's
    /// own XML inside an element tagged with the step's type id; a restore hands each part back to
    /// the step of that type id.
    /// </summary>
    internal static class BackupManager
    {
        private const string ROOT = "Backup";
        private const string STEP = "Step";
        private const string TYPE_ID = "typeId";

        private static readonly IBackupStep[] _steps = { new BackupRDSContentsStep(), new BackupSystemLogBooksStep() };

        public static void Backup(ICoreConnectivityManagement ccm, Stream output, string profile)
        {
            // The caller goes on using the stream after the backup.
            XmlWriterSettings settings = new XmlWriterSettings { CloseOutput = false, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(output, settings))
            {
                writer.WriteStartElement(ROOT);
                writer.WriteAttributeString("profile", profile);
                foreach (IBackupStep step in _steps)
                {
                    if (!step.IsRequired(profile))
                    {
                        continue;
                    }

                    writer.WriteStartElement(STEP);
                    writer.WriteAttributeString(TYPE_ID, step.TypeId);
                    step.Backup(writer, ccm, profile);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            output.Flush();
        }

        public static void Restore(ICoreConnectivityManagement ccm, Stream input)
        {
            // The steps read element by element: whitespace between them would stop them.
            XmlReaderSettings settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true, CloseInput = false };
            using (XmlReader reader = XmlReader.Create(input, settings))
            {
                reader.MoveToContent();
                bool isEmpty = reader.IsEmptyElement;
                reader.ReadStartElement(ROOT);
                if (isEmpty)
                {
                    return;
                }

                while (reader.IsStartElement(STEP))
                {
                    IBackupStep step = Find(reader.GetAttribute(TYPE_ID));
                    if (step == null)
                    {
                        reader.Skip();
                        continue;
                    }

                    reader.ReadStartElement(STEP);
                    step.Restore(reader, ccm);
                    reader.ReadEndElement();
                }

                reader.ReadEndElement();
            }
        }

        private static IBackupStep Find(string typeId)
        {
            return Array.Find(_steps, delegate(IBackupStep step) { return step.TypeId == typeId; });
        }
    }
}
