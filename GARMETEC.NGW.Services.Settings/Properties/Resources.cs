/*
 * Gives typed access to one string of the embedded resources, looked up through a shared
 * ResourceManager.
 */
namespace GARMETEC.NGW.Services.Settings.Properties
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// The strings of Resources.resx, embedded as GARMETEC.NGW.Services.Settings.Properties.Resources.resources.
	/// </summary>
	internal class Resources
	{
		private static readonly ResourceManager _resourceManager =
			new ResourceManager("GARMETEC.NGW.Services.Settings.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// Null means lookups use the current UI culture.
		/// </summary>
		internal static CultureInfo Culture { get; set; }

		internal static string String_Log_Error_SaveDocument
		{
			// Returns null when no resource has this name.
			get { return _resourceManager.GetString("String_Log_Error_SaveDocument", Culture); }
		}
	}
}
