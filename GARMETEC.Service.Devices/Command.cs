/*
 * Wraps an executable command together with the target it runs on, a session id, a name and a
 * visibility flag, and hands itself to that target when submitted. The constructor also passes the
 * target to commands that need it. Submit is serialised per instance. If the target throws, the
 * wrapped command is failed instead.
 */
using System;
using System.Globalization;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	[Serializable]
	internal class Command : MarshalByRefObject, ICommand
	{
		public readonly ICommandTarget Target;
		public readonly string Name;
		/// <summary>
		/// Each instance gets a fresh id at construction.
		/// </summary>
		readonly Guid _id = Guid.NewGuid();
		private readonly Guid _sessionID;
		private object _tag;
		private readonly ICommandExecute _command;
		private bool _visible;

		public Command(ICommandExecute cmd, ICommandTarget target, Guid sessionID, string name, bool visible)
		{
			Target = target;
			Name = name;
			_command = cmd;
			_sessionID = sessionID;
			_visible = visible;

			// Commands implementing ICommandRequiresTarget receive the same target this wrapper
			// submits to.
			ICommandRequiresTarget requires = cmd as ICommandRequiresTarget;
			if (requires != null)
			{
				requires.Target = target;
			}
		}

		public void Submit()
		{
			lock (this)
			{
				try
				{
					Target.SubmitCommand(this);
				}
				catch(Exception)
				{
					// A submission error is turned into a failure of the wrapped command, so the
					// exception never reaches Submit's caller.
					_command.Fail();
				}
			}
		}
		#region ICommand Members

		public object Tag
		{
			set { _tag = value; }
			get { return _tag; }
		}

		public Guid SessionID
		{
			get { return _sessionID; }
		}

		#endregion

		#region ICommand Members

		public bool Visible
		{
			get {return _visible; }
		}

		#endregion

		#region ICommand Members

		public object Args
		{
			// The wrapped command itself is exposed as the arguments.
			get { return _command; }
		}

		#endregion

		#region IID Members

		public Guid ID
		{
			get { return _id; }
		}

		#endregion

		#region IPublisher Members

		public string GetName(CultureInfo culture)
		{
			if (_command != null)
			{
				return _command.GetName(culture);
			}
			return string.Empty;
		}
		#endregion
	}
}
