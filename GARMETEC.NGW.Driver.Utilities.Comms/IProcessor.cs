/*
 * Sends a packet and awaits a reply of an expected type, reporting through callbacks;
 * SendNoResponse neither waits nor reports errors.
 */
using System;

namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	public interface IProcessor
	{
		void Send(IPacket packet, Type[] expectedTypes, PacketHandler onComplete, ErrorHandler onError, int timeoutMs, object context);
		void Send(IPacket packet, Type type, PacketHandler onComplete, ErrorHandler onError, int timeoutMs, object context);
		void SendNoResponse(IPacket packet);
		Service.Devices.Interfaces.IConnection Connection { get; set; }
	}
}
