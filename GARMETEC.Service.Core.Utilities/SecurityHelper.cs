using System;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting.Messaging;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Exceptions;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Core.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The caller's security: its token travels in the logical call context (also with remote calls).
	/// </summary>
	public static class SecurityHelper
	{
		/// <summary>The logged-on caller, or null for the service program itself.</summary>
		public static ISecurityToken CallContext
		{
			get { return System.Runtime.Remoting.Messaging.CallContext.LogicalGetData(ConnectivityClient.SECURITY_TOKEN_SLOT) as ISecurityToken; }
			internal set { System.Runtime.Remoting.Messaging.CallContext.LogicalSetData(ConnectivityClient.SECURITY_TOKEN_SLOT, value); }
		}

		public static Guid SessionID
		{
			get
			{
				ISecurityToken token = CallContext;
				return token == null ? Guid.Empty : token.SessionID;
			}
		}

		/// <summary>The product licence that the service program hands over; null when it has none.</summary>
		public static ILicense License { get; set; }

		/// <summary>Throws AccessDeniedException unless the caller has at least that right.</summary>
		public static void Assert(string feature, AccessLevel level)
		{
			ISecurityToken token = CallContext;
			if (token == null || token.GetAccessLevel(feature) < level)
				throw new AccessDeniedException(string.Format("Access to {0} ({1}) is denied.", feature, level));
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Logs a user on for the current thread's calls until the session is disposed.
	/// </summary>
	public static class LogOnUser
	{
		public interface ILogonSession : IDisposable
		{
			ISecurityToken Token { get; }
		}

		/// <summary>Throws AccessDeniedException when the user or password is refused.</summary>
		public static ILogonSession CreateSession(ICoreLogOn logOn, string user, string password)
		{
			ISecurityToken token = logOn.CoreLogOn(user, password, AppDomain.CurrentDomain.FriendlyName,
			                                       CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
			if (token == null)
				throw new AccessDeniedException(string.Format("User '{0}' cannot log on.", user));
			return new Session(logOn, token);
		}

		/// <summary>Null when the user is unknown.</summary>
		public static ILogonSession CreateSession(ICoreLogOn logOn, string user)
		{
			ISecurityToken token = logOn.CoreLogOn(user);
			return token == null ? null : new Session(logOn, token);
		}

		//---------------------------------------------------------------------
		class Session : ILogonSession
		{
			readonly ICoreLogOn _logOn;
			readonly ISecurityToken _token;
			readonly ISecurityToken _previous;

			public Session(ICoreLogOn logOn, ISecurityToken token)
			{
				_logOn = logOn;
				_token = token;
				_previous = SecurityHelper.CallContext;
				SecurityHelper.CallContext = token;
			}

			public ISecurityToken Token
			{
				get { return _token; }
			}

			public void Dispose()
			{
				SecurityHelper.CallContext = _previous;
				_logOn.CoreLogOff(_token);
			}
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The licensed quantities of the stock features.
	/// </summary>
	public class StockFeatures
	{
		readonly ILicense _license;

		public StockFeatures(ILicense license)
		{
			_license = license;
		}

		/// <summary>How many devices the licence allows; none when it does not say.</summary>
		public int MaxNodes
		{
			get
			{
				object value = _license.GetFeature("MaxNodes");
				return value is int ? (int)value : 0;
			}
		}
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class CoreLocalisedException : Exception
	{
		public CoreLocalisedException(IResourceManager rm, string key, params object[] args)
			: base(CmdMsg.Error(rm, key, args).Message)
		{
		}

		protected CoreLocalisedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	//-------------------------------------------------------------------------
	public static class NGWEnvironment
	{
		/// <summary>
		/// The service program's settings folder, created on first use: the folder the environment
		/// variable NGW_SETTINGS_PATH names, else GARMETEC/Settings in the local application data.
		/// </summary>
		public static string SettingsPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("NGW_SETTINGS_PATH");
				if (string.IsNullOrEmpty(path))
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine("GARMETEC", "Settings"));
				Directory.CreateDirectory(path);
				return path;
			}
		}
	}
}
