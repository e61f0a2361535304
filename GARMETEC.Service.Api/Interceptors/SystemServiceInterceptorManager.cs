using GARMETEC.Service.Api.Utilities;

namespace GARMETEC.Service.Api.Interceptors
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The services of a remote service program: each named system service is handed out as the
	/// remote object, whose calls carry the logged-on session.
	/// </summary>
	public class SystemServiceInterceptorManager : CachedConnectivityService
	{
		public SystemServiceInterceptorManager(IConnectivityService connection)
			: base((ISystemServiceContainer)connection)
		{
			_container = (ISystemServiceContainer)connection;
		}

		public object GetService(string name)
		{
			return _container.GetService(name);
		}

		readonly ISystemServiceContainer _container;
	}
}
