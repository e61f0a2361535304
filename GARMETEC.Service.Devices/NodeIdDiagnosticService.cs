using System;
using System.Collections.Generic;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// This class wraps a list of node id's.
	/// </summary>
	internal class NodeIdDiagnosticService : MarshalByRefObject, ISystemService, IDiagnosticService 
	{
		#region ISystemService Members

		public string Name
		{
			get { return "Node Id Diagnostic Service"; }
		}

		public int Priority
		{
			get {return int.MaxValue;}
		}
		#endregion

		#region IDiagnosticService Members

		public IDictionary<string, object> Properties
		{
			get
			{
				// gathers up all the nodes and their IDs.
				IDictionary<string, object> list = new Dictionary<string, object>();
				// Keyed by node name, so a later node with the same name replaces the earlier
				// entry.
				foreach (INode node in ConnectivityClient.Service.NodeManager.Nodes)
					list[node.Name] = node.ID;

				return list;
			}
		}

		#endregion
	}
}
