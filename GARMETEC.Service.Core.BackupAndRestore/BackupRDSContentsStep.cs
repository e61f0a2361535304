/*
 * Saves and restores the contents of selected remote data sources as XML inside a
 * BackupRemoteDataSources element. For each source whose URI passes the filter, Backup writes its
 * name, its list of data item names and one JobData element per job holding that job's item
 * values. Restore reads the same layout back, looks each source up by name, replaces its item list
 * and then replaces all of its job data. Each read call expects a specific element name next, so
 * the restore methods depend on the element order the backup methods write.
 */
using System;
using System.Collections;
using System.Xml;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    internal class BackupRDSContentsStep : IBackupStep
    {
        #region IBackupStep Members

        public string TypeId { get { return "RemoteDataSourceStep.V1"; } }

        #endregion

        #region IBackupStep Members

        public void Backup(XmlWriter writer, ICoreConnectivityManagement ccm, string backupProfile)
        {
            writer.WriteStartElement("BackupRemoteDataSources");
            IDataManager dm = (IDataManager)ccm.GetService("Data Manager");
            foreach (IRemoteDataSource rds in dm.Instances)
            {
                BackupRemoteDataSource(writer, rds);
            }

            writer.WriteEndElement();
        }

        #endregion

        #region IBackupStep Members

        public void Restore(XmlReader reader, ICoreConnectivityManagement ccm)
        {
            bool isEmpty = reader.IsEmptyElement;
            // XmlWriter writes the wrapper as a self-closing element when no source was backed up.
            // Such an element has no end tag, so the method returns before ReadEndElement.
            reader.ReadStartElement("BackupRemoteDataSources");
            if (isEmpty)
            {
                return;
            }

            IDataManager dm = (IDataManager)ccm.GetService("Data Manager");

            // RestoreRemoteDataSource will read to the next element in the series.
            do
            {
                // The loop stops once the reader sits on the wrapper's end tag. It expects at
                // least one RemoteDataSource child, because an empty wrapper has already returned
                // above.
                RestoreRemoteDataSource(reader, dm);                
            } while (reader.Name != "BackupRemoteDataSources");

            reader.ReadEndElement();
        }

        #endregion

        #region IBackupStep Members

        public bool IsRequired(string profile)
        {
            // This is the least intrusive form of backup. The RDS isn't something an admin
            // should change around with Connectivity so always do it.
            return true;
        }

        #endregion

        #region Full Backup

        private static void BackupRemoteDataSource(XmlWriter writer, IRemoteDataSource rds)
        {
            // We won't support backup/restore of all data sources until we have a better
            // understanding of how the return values from GetData are used by clients
            if (!ShouldBackupRemoteDataSource(rds))
            {
                return;
            }

            writer.WriteStartElement("RemoteDataSource");
            writer.WriteElementString("Name", rds.Name);
            BackupRDSSchema(writer, rds);
            BackupRDSJobData(writer, rds);
            writer.WriteEndElement();
        }

        private static void BackupRDSSchema(XmlWriter writer, IRemoteDataSource rds)
        {
            writer.WriteStartElement("ItemNames");
            foreach (string name in rds.DataItems)
            {
                writer.WriteElementString("Item", name);
            }

            writer.WriteEndElement();
        }

        private static void BackupRDSJobData(XmlWriter writer, IRemoteDataSource rds)
        {
            // Each job id is written with values for every current data item name, so the restore
            // gets both the item list and the full set of job values.
            string[] jobIds = rds.GetAvailableJobIDs();
            string[] dataNames = rds.DataItems;
            foreach (string jobId in jobIds)
            {
                writer.WriteStartElement("JobData");
                writer.WriteElementString("JobId", jobId);
                IDictionary result = rds.GetData(jobId, dataNames);
                // The dictionary is serialized under a DataItems element and written raw, so the
                // restore can take it whole with ReadOuterXml.
                string dataItemXml = CoreDictionaryPersistence.GetXml("DataItems", result);
                writer.WriteRaw(dataItemXml);
                writer.WriteEndElement();
            }
        }

        private static bool ShouldBackupRemoteDataSource(IRemoteDataSource rds)
        {
            // We will support all writable RDS restores and the production table RDS.
            if (rds.URI != "RemoteDataSource.XML.Writable" && rds.URI != "ProductionTableRemoteDataSource")
            {
                return false;
            }

            return true;
        }


        #endregion

        #region Full Restore

        private static void RestoreRemoteDataSource(XmlReader reader, IDataManager dm)
        {
            reader.ReadStartElement("RemoteDataSource");
            string name = reader.ReadElementString("Name");
            // The target is found by the name saved in the backup, not by its URI.
            IRemoteDataSource rds = dm.Lookup(name);
            RestoreRemoteDataSourceSchema(reader, rds);
            RestoreRemoteDataSourceData(reader, rds);
            reader.ReadEndElement();
        }

        private static void RestoreRemoteDataSourceSchema(XmlReader reader, IRemoteDataSource rds)
        {
            // Wipe out the old structure fully
            foreach (string name in rds.DataItems)
            {
                ((IWritableRemoteDataSourceProvider) rds).RemoveDataItem(name);
            }

            // Restore the new structure
            bool isEmpty = reader.IsEmptyElement;
            // An item list with no items was written as a self-closing element, which has no end
            // tag to read.
            reader.ReadStartElement("ItemNames");
            if (isEmpty)
            {
                return;
            }

            // Each Item becomes a new data item with an empty string and UInt16.MaxValue as its
            // other two arguments. After this loop the source holds exactly the saved item names.
            while (reader.Name == "Item")
            {
                string name = reader.ReadElementString("Item");
                ((IWritableRemoteDataSourceProvider)rds).AddDataItem(name, string.Empty, UInt16.MaxValue);
            }

            reader.ReadEndElement();
        }

        private static void RestoreRemoteDataSourceData(XmlReader reader, IRemoteDataSource rds)
        {
            // All existing jobs are removed first, so jobs that are absent from the backup do not
            // survive the restore.
            ClearRemoteDataSource(rds);
            // The loop ends when the reader reaches the RemoteDataSource end tag, which the caller
            // then reads.
            while (reader.Name == "JobData")
            {
                reader.ReadStartElement("JobData");
                string jobId = reader.ReadElementString("JobId");
                // ReadOuterXml returns the whole DataItems element and moves past it, leaving the
                // reader on the JobData end tag.
                string itemData = reader.ReadOuterXml();
                IDictionary dataItems = null;
                CoreDictionaryPersistence.SetXml("DataItems", itemData, ref dataItems);
                reader.ReadEndElement();

                ((IWritableRemoteDataSourceProvider)rds).SetData(jobId, dataItems);
            }
        }

        private static void ClearRemoteDataSource(IRemoteDataSource rds)
        {
            string[] jobIds = rds.GetAvailableJobIDs();
            foreach (string jobId in jobIds)
            {
                ((IWritableRemoteDataSourceProvider) rds).Remove(jobId);
            }
        }

        #endregion
    }
}
