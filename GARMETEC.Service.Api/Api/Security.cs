using System;

namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Rights on a feature, lowest first.
	/// </summary>
	public enum AccessLevel
	{
		None = 0,
		Read = 1,
		Write = 2,
		READ = Read,
		WRITE = Write
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// A logged-on user's session.
	/// </summary>
	public interface ISecurityToken
	{
		Guid SessionID { get; }

		AccessLevel GetAccessLevel(string right);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Marks a verb with the right its caller needs.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public sealed class CheckSecurityAttribute : Attribute
	{
		readonly string _feature;
		readonly AccessLevel _level;

		public CheckSecurityAttribute(string feature, AccessLevel level)
		{
			_feature = feature;
			_level = level;
		}

		public string Feature { get { return _feature; } }

		public AccessLevel Level { get { return _level; } }
	}
}
