/*
 * Saves and restores system log books as XML inside a BackupSystemLogBooks element, but only when
 * the backup profile is Full. Backup writes each restorable log book's name, its enabled flag, its
 * event id list and all of its records, read from the log book's reader in batches of 50. Restore
 * looks each log book up by name, sets its enabled flag and event ids, clears it and adds the
 * saved records back. The restore methods read elements in exactly the order the backup methods
 * write them, so a change on one side needs the same change on the other.
 */
using System;
using System.Globalization;
using System.Xml;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    internal class BackupSystemLogBooksStep : IBackupStep
    {
        private const int RECORD_BATCH_SIZE = 50;

        #region IBackupStep Members

        public string TypeId { get { return "SystemLogBooksStep.V1"; } }

        #endregion

        #region IBackupStep Members

        public void Backup(XmlWriter writer, ICoreConnectivityManagement ccm, string backupProfile)
        {
            writer.WriteStartElement("BackupSystemLogBooks");
            ISystemLogBookManager slbm = (ISystemLogBookManager)ccm.GetService("System LogBook Manager");
            foreach (ISystemLogBook logBook in slbm.Instances)
            {
                BackupLogBook(writer, logBook);
            }

            writer.WriteEndElement();
        }

        #endregion

        #region IBackupStep Members

        public void Restore(XmlReader reader, ICoreConnectivityManagement ccm)
        {
            bool isEmpty = reader.IsEmptyElement;
            // A wrapper with no log books is written self-closing and has no end tag, so the
            // method returns before ReadEndElement.
            reader.ReadStartElement("BackupSystemLogBooks");
            if (isEmpty)
            {
                return;
            }

            ISystemLogBookManager slbm = (ISystemLogBookManager)ccm.GetService("System LogBook Manager");

            // RestoreLogBook will read to the next element in the series.
            do
            {
                RestoreLogBook(reader, slbm);                
            } while (reader.Name != "BackupSystemLogBooks");

            reader.ReadEndElement();
        }

        #endregion

        #region IBackupStep Members

        public bool IsRequired(string profile)
        {
            // Only the Full profile includes log books; Basic and any other profile name skip this
            // step.
            return profile == StockProfiles.FULL;
        }

        #endregion

        #region Full Backup

        private static void BackupLogBook(XmlWriter writer, ISystemLogBook logBook)
        {
            if (!ShouldBackupSystemLogBook(logBook))
            {
                return;
            }

            writer.WriteStartElement("SystemLogBook");
            writer.WriteElementString("Name", logBook.Name);
            writer.WriteElementString("Enabled", logBook.Enabled.ToString());
            BackupLogBookEvents(writer, logBook.EventIDs);
            BackupLogBookRecords(writer, logBook.Reader);
            writer.WriteEndElement();
        }

        private static void BackupLogBookEvents(XmlWriter writer, string[] eventIds)
        {
            // A null id list is written as count 0, so the restore gives the log book an empty
            // array rather than null.
            eventIds = eventIds ?? new string[0];
            writer.WriteStartElement("EventIds");
            writer.WriteAttributeString("count", eventIds.Length.ToString());
            foreach (string eventId in eventIds)
            {
                writer.WriteElementString("Id", eventId);
            }

            writer.WriteEndElement();            
        }

        private static void BackupLogBookRecords(XmlWriter writer, ISystemLogReader logBookReader)
        {
            writer.WriteStartElement("Records");
            while (true)
            {
                SystemLogBookRecord[] records = logBookReader.Read(RECORD_BATCH_SIZE);
                // Reading stops only at an empty batch. A short batch of, say, 12 records is still
                // written, and one more Read call follows it.
                if (records.Length == 0)
                {
                    break;
                }

                foreach (SystemLogBookRecord record in records)
                {
                    writer.WriteStartElement("Record");
                    writer.WriteElementString("AccountId", record.AccountID);
                    writer.WriteElementString("CustomDetails", record.CustomDetails);
                    // Null viewer URIs and usernames are written as empty strings, so they come
                    // back as empty strings, not null.
                    writer.WriteElementString("CustomViewerUri", record.CustomViewerURI ?? string.Empty);
                    // The round-trip format keeps fractional seconds and the DateTimeKind, which
                    // the RoundtripKind parse in RestoreLogBookRecords relies on.
                    writer.WriteElementString("DateTime", record.DateTime.ToString("o", CultureInfo.InvariantCulture));
                    writer.WriteElementString("Description", record.Description);
                    writer.WriteElementString("Operation", record.Operation);
                    writer.WriteElementString("Target", record.Target);
                    writer.WriteElementString("Username", record.Username ?? string.Empty);
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }

        private static bool ShouldBackupSystemLogBook(ISystemLogBook logBook)
        {
            // Only log books that implement IRestoreSystemLogBook are saved, because
            // RestoreLogBook casts to that interface to clear and refill them.
            IRestoreSystemLogBook restorable = logBook as IRestoreSystemLogBook;
            if (restorable == null)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Full Restore

        private static void RestoreLogBook(XmlReader reader, ISystemLogBookManager slbm)
        {
            reader.ReadStartElement("SystemLogBook");
            string name = reader.ReadElementString("Name");
            ISystemLogBook logBook = slbm.LookUp(name);
            // Enabled was written with Boolean.ToString, which gives True or False; Boolean.Parse
            // accepts both.
            logBook.Enabled = Boolean.Parse(reader.ReadElementString("Enabled"));
            RestoreLogBookEvents(reader, logBook);
            RestoreLogBookRecords(reader, (IRestoreSystemLogBook)logBook);
            reader.ReadEndElement();
        }        

        private static void RestoreLogBookEvents(XmlReader reader, ISystemLogBook logBook)
        {
            // The reader is on the EventIds start element here, and its count attribute gives how
            // many Id elements follow.
            reader.MoveToAttribute("count");
            int count = int.Parse(reader.Value);
            string[] eventIds = new string[count];
            reader.MoveToElement();
            if (count > 0)
            {
                // Steps from the start element onto the first Id.
                reader.Read();

                int j = 0;
                while (j < count)
                {
                    eventIds[j++] = reader.ReadElementString("Id");
                }
            }

            logBook.EventIDs = eventIds;
            // With ids present this consumes the EventIds end tag. With count 0 the element was
            // self-closing, and this steps past it, so in both cases the reader moves on to
            // Records.
            reader.Read();
        }

        private static void RestoreLogBookRecords(XmlReader reader, IRestoreSystemLogBook logBook)
        {
            // The log book is emptied before reading, so afterwards it holds exactly the saved
            // records, or none for a self-closing Records element.
            logBook.Clear();
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement("Records");
            if (isEmpty)
            {
                return;
            }

            while (reader.Name == "Record")
            {
                // Child elements are read in the fixed order BackupLogBookRecords writes them, and
                // ReadElementString throws if the next element has a different name.
                reader.ReadStartElement("Record");
                string accountId = reader.ReadElementString("AccountId");
                string customDetails = reader.ReadElementString("CustomDetails");
                string customViewerUri = reader.ReadElementString("CustomViewerUri");
                string timeElement = reader.ReadElementString("DateTime");
                DateTime dateTime = DateTime.Parse(timeElement, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                string description = reader.ReadElementString("Description");
                string operation = reader.ReadElementString("Operation");
                string target = reader.ReadElementString("Target");
                string userName = reader.ReadElementString("Username");
                SystemLogBookRecord record = new SystemLogBookRecord(dateTime, userName, accountId, operation, target,
                                                                      description, customViewerUri, customDetails);
                reader.ReadEndElement();
                logBook.Add(record);
            }

            reader.ReadEndElement();
        }

        #endregion
    }
}
