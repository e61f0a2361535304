/*
 * A stock command runs when Perform calls the subclass's CheckedPerform. The subclass reports
 * success by calling SignalCompletion itself. A thrown exception or a call to Fail raises Complete
 * with a failed status, and every completion carries the current Result.
 */
using System;
using System.Globalization;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.NGC.StockVerbsCommands
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Base of the stock commands: Perform runs CheckedPerform, and an exception it throws
	/// completes the command as failed.
	/// </summary>
	public abstract class CommandBase : MarshalByRefObject, ICommandExecute, ICommandRequiresTarget
	{
		readonly string _name;
		ICommandTarget _target;
		object _result;

		protected CommandBase(string name)
		{
			_name = name;
		}

		public event EventHandler<CommandCompleteEventArgs> Complete;

		public ICommandTarget Target
		{
			get { return _target; }
			set { _target = value; }
		}

		public object Result
		{
			get { return _result; }
			set { _result = value; }
		}

		public void Perform()
		{
			try
			{
				CheckedPerform();
			}
			catch (Exception)
			{
				// The exception is swallowed, so callers learn of the failure only through
				// Complete, and nothing reports it when no handler is attached.
				SignalCompletion(CmdStatus.Failed());
			}
		}

		public void Fail()
		{
			SignalCompletion(CmdStatus.Failed());
		}

		public virtual string GetName(CultureInfo ci)
		{
			return _name;
		}

		protected abstract void CheckedPerform();

		protected void SignalCompletion(CmdStatus status)
		{
			// Copying the delegate first means a handler removed on another thread between the
			// check and the call cannot cause a null reference.
			EventHandler<CommandCompleteEventArgs> handler = Complete;
			if (handler != null)
				handler(this, new CommandCompleteEventArgs(this, status, _result));
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
