/*
 * Command that reads the current configuration of a configurable object into its Result. It
 * reports failure when there is no object or when reading throws.
 */
using System;	
using System.Globalization;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.LocalisationServices;

namespace GARMETEC.Service.Devices
{
	internal class GetConfigCommand : NodeCommand
	{
		IConfigurable _config;						

		public GetConfigCommand(IConfigurable c)
			: base("GetConfig")
		{
			_config = c;			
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
				// Result is assigned before completion is signalled, so it is already set when
				// listeners see OK.
				Result = _config.Configuration;
				SignalCompletion(CmdStatus.OK());
			}
			catch(Exception)
			{
				SignalCompletion(CmdStatus.Failed());
			}            
		}

		public override string GetName(CultureInfo ci)
		{
			return GlobalResourceManager.GetString(ci, "SmartLase_GetConfigCommand");
		}
	}
}
