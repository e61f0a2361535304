/*
 * Maps each node to the job source that lists it, built once from the connectivity client's job
 * sources at construction.
 */
using System.Collections;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Utilities;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public class JobSourceFinder
	{
		/// <summary>
		/// Construct a JobSourceFinder looking at all job sources by ConnectivityClient.Service.JobSourceManager
		/// </summary>
		public JobSourceFinder()
		{
			foreach (IJobSource js in ConnectivityClient.Service.JobSourceManager.JobSources)
			{
				foreach (INode node in js.Nodes)
				{
					// A node listed by several sources keeps the last one seen, and Source returns
					// null for a node that no source lists.
					_nodesToSources[node] = js;
				}
			}
		}

        public IJobSource Source(INode node)
        {
            return _nodesToSources[node] as IJobSource;
        }

        private Hashtable _nodesToSources = new Hashtable();
	}
}
