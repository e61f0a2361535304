using System;
using System.ComponentModel.Design;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Devices.Connections
{
	/// <summary>
	/// This class implements a creator of transactions.
	/// </summary>
	public class ConnectionTransactionCreator : MarshalByRefObject, IConnectionTransactionCreator, ISystemService
	{
		/// <summary>
		/// IConnectionTransactionCreator implementation
		/// </summary>
		public IConnectionTransaction Create()
		{
			// Each call returns a new transaction.
			return new ConnectionTransaction();
		}

		public string Name
		{
			get { return "Connection Transaction Creator"; }
		}

		public int Priority
		{
			// Int32.MaxValue is the highest priority value this service can report.
			get { return Int32.MaxValue; }
		}

		// delegate version for client side stuff (which must have a delegate)
		internal IConnectionTransaction Create(EventHandler complete)
		{
			// Takes a completion handler for callers that must be given one.
			return new ConnectionTransaction(complete);
		}
	}
}
