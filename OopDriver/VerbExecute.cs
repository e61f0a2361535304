/*
 * Names a verb and makes a fresh command object on every request, by default a NoArgCommand bound
 * to the given handler.
 */
using System;
using GARMETEC.Service.Devices.Interfaces;

namespace OopDriver
{
	public class VerbExecute : IVerbExecute
	{
	    private string _name;
	    private CommandHandler _handler;
	    private Type _cmdType;

	    public VerbExecute(string name, CommandHandler handler)  : this(name, handler, typeof(NoArgCommand))
	    {
	        
	    }

	    public VerbExecute(string name, CommandHandler handler, Type cmdType)
	    {
	        _name = name;
	        _handler = handler;
            _cmdType = cmdType;
	    }

	    #region IVerbExecute Members

		public string Name
		{
		    get { return _name; }
		}

		public ICommandExecute CreateCommand()
		{
            // The type needs a public constructor that takes a CommandHandler and must implement
            // ICommandExecute, or this throws.
            return (ICommandExecute)Activator.CreateInstance(_cmdType, _handler);
		}

	    #endregion
	}
}
