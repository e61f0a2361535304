namespace GARMETEC.Service.Core.BackupAndRestore.Properties
{
	using System.Resources;

	/// <summary>
	/// The resources of Resources.resx, embedded as GARMETEC.Service.Core.BackupAndRestore.Properties.Resources.resources.
	/// </summary>
	internal class Resources
	{
		private static readonly ResourceManager _resourceManager =
			new ResourceManager("GARMETEC.Service.Core.BackupAndRestore.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// The backup server's certificate with its private key: a password-less PKCS#12 file.
		/// </summary>
		internal static byte[] obdera_colos
		{
			get { return (byte[])_resourceManager.GetObject("obdera_colos"); }
		}
	}
}
