namespace GARMETEC.NGW
{
	/// <summary>
	/// Defines versions for the assembly, NOT for the Assembly file itself.
	/// </summary>
	internal class AssemblyVersions
	{
		/// <summary>
		///  The product version.
		/// </summary>
		public const string PRODUCT = "2.1.0.0";

		/// <summary>
		///  The Satellite Assembly contract version.
		/// </summary>
		public const string SATELLITE_CONTRACT = "2.0.0.0";
	}
}
