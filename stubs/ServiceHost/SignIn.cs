// Stand-in for the service program's sign-in service (ICoreLogOn; the maker's user accounts are not to
// be had): users with a password and an access level per right, read from Users.txt in the host's
// settings folder (written with the default users when missing), and the sessions they have open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Interfaces;

namespace ServiceHost
{
	/// <summary>A signed-in user's session; it travels with the calls of a remote client.</summary>
	[Serializable]
	public class SecurityToken : ISecurityToken
	{
		readonly Guid _sessionID = Guid.NewGuid();
		readonly string _userName;
		readonly Dictionary<string, AccessLevel> _rights;

		public SecurityToken(string userName, Dictionary<string, AccessLevel> rights)
		{
			_userName = userName;
			_rights = rights;
		}

		public Guid SessionID
		{
			get { return _sessionID; }
		}

		public string UserName
		{
			get { return _userName; }
		}

		/// <summary>The level given for the right, else the level given for "*", else None.</summary>
		public AccessLevel GetAccessLevel(string right)
		{
			AccessLevel level;
			if (_rights.TryGetValue(right, out level) || _rights.TryGetValue("*", out level))
				return level;
			return AccessLevel.None;
		}
	}

	class SignIn : ICoreLogOn, ITokenLookup
	{
		const string DEFAULT_USERS =
			"# One user a line, fields separated by tabs: name, password, rights (right=None|Read|Write, * for every right).\n" +
			"Administrator\t\t*=Write\n" +
			"Operator\toperator\tNodeActions=Read,SystemsMaintenance=Read\n";

		readonly Dictionary<Guid, ISecurityToken> _sessions = new Dictionary<Guid, ISecurityToken>();

		/// <summary>A session for a known user without asking for the password; null for an unknown user.</summary>
		public ISecurityToken CoreLogOn(string userName)
		{
			return Open(userName, null);
		}

		/// <summary>Null when the user is unknown or the password is wrong.</summary>
		public ISecurityToken CoreLogOn(string username, string password, string application, CultureInfo culture, CultureInfo uiCulture)
		{
			return Open(username, password ?? string.Empty);
		}

		public void CoreLogOff(ISecurityToken token)
		{
			TerminateSession(token.SessionID);
		}

		public void TerminateSession(Guid sessionId)
		{
			lock (_sessions)
				_sessions.Remove(sessionId);
		}

		/// <summary>The open session's token, or null.</summary>
		public ISecurityToken GetToken(Guid sessionId)
		{
			ISecurityToken token;
			lock (_sessions)
				return _sessions.TryGetValue(sessionId, out token) ? token : null;
		}

		ISecurityToken Open(string userName, string password)
		{
			string file = Path.Combine(ConfigurationStore.Folder, "Users.txt");
			if (!File.Exists(file))
				File.WriteAllText(file, DEFAULT_USERS);
			foreach (string line in File.ReadAllLines(file))
			{
				string[] fields = line.Split('\t');
				if (line.StartsWith("#") || fields.Length < 3 || fields[0] != userName)
					continue;
				if (password != null && fields[1] != password)
					return null;
				Dictionary<string, AccessLevel> rights = new Dictionary<string, AccessLevel>();
				foreach (string right in fields[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] pair = right.Split('=');
					rights[pair[0].Trim()] = (AccessLevel)Enum.Parse(typeof(AccessLevel), pair[1].Trim(), true);
				}
				SecurityToken token = new SecurityToken(userName, rights);
				lock (_sessions)
					_sessions[token.SessionID] = token;
				return token;
			}
			return null;
		}
	}
}
