/*
 * Declares a three-value enumeration for choosing a persistence location.
 */
namespace GARMETEC.NGW.Services.Settings
{
	public enum PersistenceLocation
	{
		DontPersist,
		FromForm,
		Specified,
	}
}
