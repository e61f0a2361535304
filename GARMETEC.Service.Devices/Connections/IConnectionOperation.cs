/*
 * Declares a connection operation that is started with an EventHandler callback.
 */
namespace GARMETEC.Service.Devices.Connections
{
	using System;

	internal interface IConnectionOperation
	{
		void Perform(EventHandler complete);
	}
}
