using System;
using System.Collections;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Devices.Nodes;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// The verbs of a node: the driver's own and those the verb emulators add, each allowed only to
	/// callers with the right its [CheckSecurity] names. The list is rebuilt after the node's
	/// configuration changes.
	/// </summary>
	internal class VerbFactory : IDisposable
	{
		private static readonly IVerbEmulatorEx[] _emulators = new IVerbEmulatorEx[] { new GetSetConfigVerbEmulator() };
		private static readonly BrowsableCache _browsable = new BrowsableCache();

		private readonly Node _node;
		private readonly INodeCallback _callback;
		private readonly IDeviceDriver _driver;
		private readonly IEventManager _eventManager;
		private IDictionary _verbs;

		public VerbFactory(Node node, INodeCallback callback, IDeviceDriver driver, IEventManager eventManager)
		{
			_node = node;
			_callback = callback;
			_driver = driver;
			_eventManager = eventManager;
			if (_eventManager != null)
				_eventManager.Subscribe(new EventDelegate(OnConfigChanged), typeof(NodeConfigChangedEvent), node);
		}

		/// <summary>A caller without a token is the service program itself and gets every verb.</summary>
		public VerbCollection GetVerbs(ISecurityToken caller)
		{
			VerbCollection collection = new VerbCollection();
			foreach (DictionaryEntry entry in Verbs)
			{
				IVerbExecute verb = (IVerbExecute)entry.Value;
				if (IsAllowed(verb, caller))
					collection.Add(new Verb(_node, (string)entry.Key, verb));
			}
			return collection;
		}

		public void Dispose()
		{
			if (_eventManager != null)
				_eventManager.Unsubscribe(new EventDelegate(OnConfigChanged), typeof(NodeConfigChangedEvent), _node);
		}

		private IDictionary Verbs
		{
			get
			{
				lock (this)
				{
					if (_verbs == null)
					{
						IDictionary verbs = new System.Collections.Specialized.ListDictionary();
						IVerbFactory factory = _driver as IVerbFactory;
						if (factory != null)
							foreach (IVerbExecute verb in factory.CreateVerbs())
								verbs[verb.Name] = verb;
						foreach (IVerbEmulatorEx emulator in _emulators)
							emulator.GetVerbs(_callback, _driver, verbs);
						_verbs = verbs;
					}
					return _verbs;
				}
			}
		}

		private void OnConfigChanged(IEvent e)
		{
			lock (this)
				_verbs = null;
		}

		private static bool IsAllowed(IVerbExecute verb, ISecurityToken caller)
		{
			if (caller == null)
				return true;
			object[] attributes = verb.GetType().GetCustomAttributes(typeof(CheckSecurityAttribute), true);
			foreach (CheckSecurityAttribute check in attributes)
				if (caller.GetAccessLevel(check.Feature) < check.Level)
					return false;
			return true;
		}

		/// <summary>
		/// A verb as callers see it: each command it creates goes to the node's queue.
		/// </summary>
		private class Verb : MarshalByRefObject, IVerb
		{
			private readonly Node _node;
			private readonly string _name;
			private readonly IVerbExecute _verb;

			public Verb(Node node, string name, IVerbExecute verb)
			{
				_node = node;
				_name = name;
				_verb = verb;
			}

			public string Name
			{
				get { return _name; }
			}

			public ICommand CreateCommand()
			{
				ICommandExecute command = _verb.CreateCommand();
				return new Command(command, _node, SecurityHelper.SessionID, _name, _browsable.IsBrowsable(command.GetType()));
			}
		}
	}
}
