using System;

namespace GARMETEC.Service.Core.Interfaces
{
	/// <summary>
	/// Applies only to classes and structs, and at most once per type because AllowMultiple is left
	/// at its default.
	/// </summary>
	[global::System.AttributeUsage( System.AttributeTargets.Class |
	                                System.AttributeTargets.Struct )]
	public sealed class RunModeAttribute : System.Attribute
	{
		[System.Flags()]
		public enum RunMode
		{
			Local  = 0x1, // Indicates that the class runs on the client pc
			Remote = 0x2, // Indicates that the class contacts the remote service
			/// <summary>
			/// Both is the bitwise union of Local and Remote, so a test for either flag also
			/// matches Both.
			/// </summary>
			Both   = 0x3  // Indicates that the class is used on both platform
		}


		RunMode _mode;
		public RunModeAttribute( RunMode mode )
		{
			_mode = mode;
		}

		public RunMode Mode
		{
			get{ return _mode; }
			set{ _mode = value; }
		}
	}
}
