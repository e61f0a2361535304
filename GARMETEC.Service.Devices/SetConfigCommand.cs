/*
 * Command that applies a configuration dictionary to a configurable object and, on success,
 * publishes a NodeConfigChangedEvent for the given node. The dictionary is set through the
 * Configuration property before the command runs.
 */
using System;	
using System.Collections;
using System.Globalization;
using GARMETEC.LocalisationServices;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices.Commands;

namespace GARMETEC.Service.Devices
{
	internal class SetConfigCommand : NodeCommand, ISetConfigCommand, IConfigurable
	{
		private readonly IConfigurable _config;			
		private IDictionary _data;
		private readonly IPublisher _node;		
		private readonly IEventPublisher _publisher;

		public SetConfigCommand(IConfigurable c, IPublisher node, IEventPublisher publisher)
			: base("SetConfig")
		{
			_config = c;
			_node = node;			
			_publisher = publisher;
		}

		public IDictionary Configuration
		{
			set { _data = value; }
			get { return _data; }
		}

		protected override void CheckedPerform()
		{
			if (_config == null)
			{
				SignalCompletion(CmdStatus.Failed());
				return;
			}
	
			try
			{
				// Any exception from applying the configuration reports failure and skips the
				// change event.
				_config.Configuration = _data;
			}
			catch (Exception)
			{
				SignalCompletion(CmdStatus.Failed());
				return;
			}

			// Completion is signalled before the event is published, so the command already
			// reports OK even if publishing then throws.
			SignalCompletion(CmdStatus.OK());

            _publisher.Publish(new NodeConfigChangedEvent(_node));
		}

		public override string GetName(CultureInfo ci)
		{
			return GlobalResourceManager.GetString(ci, "SmartLase_SetConfigCommand");
		}

	}
}
