using System;

namespace GARMETEC.Service.Devices.Interfaces
{
	//-------------------------------------------------------------------------
	public class BytesReceivedEventArgs : EventArgs
	{
		readonly byte[] _receivedData;

		public BytesReceivedEventArgs(byte[] receivedData)
		{
			_receivedData = receivedData;
		}

		public byte[] ReceivedData
		{
			get { return _receivedData; }
		}
	}

	//-------------------------------------------------------------------------
	public interface IConnection
	{
		bool IsOpen { get; }

		void Send(byte[] data);

		event EventHandler<BytesReceivedEventArgs> Bytes;
	}
}
