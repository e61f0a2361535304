namespace GARMETEC.NGW
{
	// The purpose of this file is simply to hold definitions of the MERM assembly version strings.
	// This helps to keep the assembly version strings standardized across all assemblies.
	
	class AssemblyVersions
	{
		/// <summary>
		/// Being const, these values are copied into referencing assemblies, so rebuild those after
		/// changing them.
		/// </summary>
		public const string PRODUCT= "2.1.0.0";
		public const string SATELLITE_CONTRACT= "2.0.0.0";
	}
}
