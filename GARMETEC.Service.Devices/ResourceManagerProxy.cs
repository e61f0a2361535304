using System;
using System.Globalization;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// This class proxies an IResourceManager across remoting barriers.
	/// 
	/// It's only purpose is to encapsulate a VERY strange situation - in the case of providing a foreign host to pass over
	/// remoting barriers, and the resource manager to pass is _actually_ a remoted object it fails - big time.
	/// Usage will kill the appdomain, raise remotingexceptions, etc. This proxy (which is simple) works around
	/// the situation.
	/// </summary>
	internal class ResourceManagerProxy : MarshalByRefObject, IResourceManager
	{
		private IResourceManager _resources;

		public ResourceManagerProxy(IResourceManager mgr)
		{
			_resources = mgr;
		}

		#region IResourceManager Members

		public string GetString(string resourceID, CultureInfo language)
		{
			return _resources.GetString(resourceID, language);
		}

		#endregion

		/// <summary>
		/// Returning null gives an infinite lease, so the remoted proxy is not collected between
		/// calls.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// disable leasing
			return null;
		}
	}
}
