/*
 * Defines two version strings as constants: one for the product, one for the satellite contract.
 */
using System.Resources;
using System.Configuration.Assemblies;

namespace GARMETEC.NGW
{
    class AssemblyVersions
    {
        public const string PRODUCT = "2.1.0.0";
        public const string SATELLITE_CONTRACT = "2.0.0.0";
    }
}
