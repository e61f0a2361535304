using System.Xml;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    /// <summary>
    /// One section of a backup, identified by TypeId. Restore must read back exactly the element
    /// Backup wrote and leave the reader just past it, as the shown steps do.
    /// </summary>
    public interface IBackupStep
    {
        /// <summary>
        /// Gets the unique type id.
        /// </summary>
        string TypeId { get; }

        /// <summary>
        /// Backs up the state.
        /// </summary>
        /// <param name="writer">The backup writer.</param>
        /// <param name="ccm">The connectivity management.</param>
        /// <param name="backupProfile">The backup profile.</param>
        void Backup(XmlWriter writer, ICoreConnectivityManagement ccm, string backupProfile);

        /// <summary>
        /// Restores the state.
        /// </summary>
        /// <param name="reader">The restore reader.</param>
        /// <param name="ccm">The connectivity management.</param>
        void Restore(XmlReader reader, ICoreConnectivityManagement ccm);

        /// <summary>
        /// Determines whether the specified profile is required for the backup.
        /// </summary>
        /// <param name="profile">The profile name of the backup.</param>
        /// <returns><c>true</c> if the profile is required; otherwise <c>false</c>.</returns>
        bool IsRequired(string profile);
    }
}
