using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Core.BackupAndRestore;

[assembly: PlugIn("BackupManager", typeof(BackupService))]
