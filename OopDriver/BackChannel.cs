/*
 * Registers, at most once per process, an IPC remoting channel whose port name comes from the
 * connectivity client's major and minor version. Initialize guards the work with a lock and a
 * flag. CreateBackChannel builds the port name and registers the channel. CreateChannel sets up
 * binary formatters and lets only the current Windows account connect.
 */
using System;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Collections;
using System.Security.Principal;
using GARMETEC.Service.Api.Utilities;

namespace OopDriver
{
    public static class BackChannel
    {
		private static object _backChannelLock = new object();
		private static bool _registered = false;

        public static void Initialize()
        {
			lock (_backChannelLock)
			{
				// Later calls return here. If CreateBackChannel throws, the flag stays false and
				// the next call tries again.
				if (_registered)
				{
					return;
				}

				CreateBackChannel();
				_registered = true;
			}
        }

		private static void CreateBackChannel()
		{
			Version ver = ConnectivityClient.Version;
			// For example, version 3.2 gives the port name "colos-backchannel-3.2".
			String name = String.Format("colos-backchannel-{0}.{1}", ver.Major, ver.Minor);
			IpcChannel ch = CreateChannel(name);
			ChannelServices.RegisterChannel(ch, false);
		}

		private static IpcChannel CreateChannel(string portName)
		{
			BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = TypeFilterLevel.Full; 
			Hashtable properties = new Hashtable();
			properties[ "name"] = "ipc";
			properties["portName"] = portName;
			// authorizedGroup takes a user or group name, so only this account may connect to the
			// port.
			properties["authorizedGroup"] = CurrentAccountName();
			IpcChannel channel = new IpcChannel(properties, clientProvider, serverProvider);
			return channel;
		}

		private static string CurrentAccountName()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
			{
				return identity.Name;
			}
		}
    }
}
