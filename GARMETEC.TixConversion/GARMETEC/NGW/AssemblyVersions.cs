    
namespace GARMETEC.NGW
{ 
    /// <summary>
    /// Internal class used to record the current version of the NGW software.
    /// </summary>
    internal class AssemblyVersions
    {
        /// <summary>
        /// Contains the current version number of NGW.
        /// Keep this current.
        /// </summary>
        public const string PRODUCT = "2.1.0.0";

        public const string SATELLITE_CONTRACT = "2.0.0.0";
    }
}
