/*
 * Wraps a Status value in a serializable object with value equality: two instances holding the
 * same Status are equal and hash alike, and ToString gives the enum member's name.
 */
using System;

namespace GARMETEC.Service.Api.Devices.Standard
{
	//-------------------------------------------------------------------------
	public enum Status
	{
		DISCONNECTED,
		CONNECTED,
		ERROR
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The value of a device's "Status" property.
	/// </summary>
	[Serializable]
	public class DeviceStatus
	{
		readonly Status _status;

		public DeviceStatus(Status status)
		{
			_status = status;
		}

		public Status Status { get { return _status; } }

		public override bool Equals(object obj)
		{
			DeviceStatus other = obj as DeviceStatus;
			// The as cast turns null or any other type into false instead of an exception.
			return other != null && other._status == _status;
		}

		public override int GetHashCode()
		{
			return _status.GetHashCode();
		}

		public override string ToString()
		{
			return _status.ToString();
		}
	}
}
