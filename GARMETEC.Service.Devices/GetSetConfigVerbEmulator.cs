using System;
using System.Collections;
using System.ComponentModel.Design;
using GARMETEC.Service.Api;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// verb emulator that is used to get/set 'generic' information on nodes and their drivers.
	/// </summary>
	internal class GetSetConfigVerbEmulator : IVerbEmulatorEx
	{
		#region IVerbEmulator Members

		public void GetVerbs(INodeCallback node, IDeviceDriver driver, IDictionary verbs)
		{
			// attempt to get the driver first
			IConfigurable configurable = driver as IConfigurable;
			// The node is cast without a check, so a node that is not IConfigurable throws here.
			if (configurable == null)
				configurable = (IConfigurable) node;

			// get config comes off of the driver, or the node when the driver is not configurable
			if (!verbs.Contains("GetConfig"))
				verbs.Add("GetConfig", new GetConfigVerb(configurable));

			// set config also publishes through the node
			if (!verbs.Contains("SetConfig"))
			{
				// The publishers are fetched only when SetConfig is being added.
				IPublisher nodePublisher = (IPublisher) ((IServiceProvider) node).GetService(typeof (IPublisher));
				IEventPublisher devicePublisher = (IEventPublisher) ((IServiceProvider) node).GetService(typeof (IEventPublisher));
				verbs.Add("SetConfig", new SetConfigVerb(configurable, nodePublisher, devicePublisher));
			}
		}
		#endregion
	}
}
