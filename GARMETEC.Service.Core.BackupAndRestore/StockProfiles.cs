/*
 * Profile name constants; backup steps compare the requested profile with FULL.
 */
namespace GARMETEC.Service.Core.BackupAndRestore
{
    internal static class StockProfiles
    {
        public const string FULL = "Full";
        public const string BASIC = "Basic";
    }
}
