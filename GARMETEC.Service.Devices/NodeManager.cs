using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Threading;
using log4net;
using GARMETEC.LocalisationServices;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// This class manages the list of nodes, similar to a Factory pattern.
	/// </summary>
	public class NodeManager : BasicManager<INode>, INodeManager, IBasicPlugInManager<INode>, IBasicManager<INode>, IPlugInFactoryProvider, IPlugInInfoProvider, IPublisher, ISubscriber, ISystemServiceController, ISystemService, IConfigurable, IXmlSerializerTypeProvider, IDisposable
	{
		/// <summary>
		/// Orders NodeInfo entries with nulls before any non-null entry, then by ConnectionURI
		/// compared ordinally, so "B" sorts before "a".
		/// </summary>
		public class NodeSortComparer : IComparer
		{
			#region IComparer Members
			int IComparer.Compare(object x, object y)
			{
				NodeInfo xInfo = x as NodeInfo;
				NodeInfo yInfo = y as NodeInfo;
				if (xInfo == null)
				{
					if (yInfo != null)
						return Int32.MinValue; // null is always first
					return 0; // they're both null
				}

				// if we're here, xInfo is not null
				if (yInfo == null)
					return 1;

				return String.CompareOrdinal(xInfo.ConnectionURI, yInfo.ConnectionURI);
			}
			#endregion

		}
		private static readonly ILog _log = LogManager.GetLogger(typeof(NodeManager));

		/// <summary>
		/// A timeout of -1 makes ReaderWriterLock wait indefinitely rather than time out.
		/// </summary>
		private const int DEADLOCK_TIMEOUT = Timeout.Infinite;

		private const string POLLING_STRATEGY_KEY = "PollingStrategy";
		private const string SETTINGS_PROPERTY = "Nodes";
		private const string DEFAULT_STRATEGY = "MinimumTimePollingStrategy";
		/// <summary>
		/// The locks are static, so every NodeManager instance shares them.
		/// </summary>
		private static readonly ReaderWriterLock _nodeListLock = new ReaderWriterLock();
		private static readonly ReaderWriterLock _commandQueueLock = new ReaderWriterLock();

		private static NodeManager _instance;
		private bool _subscribed;
		private NodeInfo[] _infos;
		private readonly ArrayList _nodeList = new ArrayList();
		private readonly IDictionary<IConnection, CommandQueue> _commandQueues = new Dictionary<IConnection, CommandQueue>();

		public NodeManager()
		{
			// The most recently constructed manager becomes the one returned by Instance.
			_instance = this;
		}

		#region ISystemService Members

		int ISystemService.Priority
		{
			get { return SystemServicePriority.GetLower(-100000); }
		}

		string ISystemService.Name
		{
			get { return "Node Manager"; }
		}

		/// <summary>
		/// IServiceController implementation
		/// </summary>
		void ISystemServiceController.Start()
		{
			// so we can get license events and other stuff

			Context.EventPostmaster.Subscribe("License", this);

		   // so we can know about PollingStrategy
			UpdatePollingStrategy();

			IEventManager em = Context.GetService(typeof(IEventManager)) as IEventManager;
			// The flag stops a repeated Start from subscribing the handler twice, and tells Stop
			// whether there is anything to unsubscribe.
			if (!_subscribed && em != null)
			{
				em.Subscribe(new EventDelegate(eventManager_SystemPropertyChanged), typeof(SystemPropertyChangedEvent));
				_subscribed = true;
			}

			// we know by this time that the base manager is initialized, and all the devices
			// are initialized - but the services may not be.

			AddNodes();

			// start the polling
			PollingManager.Start(this, em);
		}

		/// <summary>
		/// IServiceController
		/// </summary>
		void ISystemServiceController.Stop()
		{
			// get rid of things we're listening to

			Context.EventPostmaster.Unsubscribe("License", this);

			if (_subscribed)
			{
				IEventManager em = Context.GetService(typeof(IEventManager)) as IEventManager;
				if (em != null)
					em.Unsubscribe(new EventDelegate(eventManager_SystemPropertyChanged), typeof(SystemPropertyChangedEvent));

				_subscribed = false;
			}

			// stop polling
			PollingManager.Stop();

			// The strategy is shared, so clear it before disposing of it.
			IDisposable disposable = PollingManager.Strategy as IDisposable;
			PollingManager.Strategy = null;
			if (disposable != null)
				disposable.Dispose();
		}

		/// <summary>
		/// This is only for testing.
		/// </summary>
		public static void Reset()
		{
			// Clears the stored instance so the next Instance read constructs a fresh manager.
			_instance = null;
		}

		/// <summary>
		/// IConfigurable Implementation
		/// </summary>
		public IDictionary Configuration
		{
			get
			{
				// converts the 'list' into an array of NodeInfos

				List<NodeInfo> infos = new List<NodeInfo>();
				// The saved settings hold one NodeInfo per node, in list order, under the "Nodes"
				// key.
				foreach (Node node in _nodeList)
					infos.Add(node.GetNodeInfo());

				Hashtable table = new Hashtable();
				table[SETTINGS_PROPERTY] = infos.ToArray();

				return table;
			}

			set
			{
				// A missing key or a value that is not a NodeInfo array leaves _infos null, which
				// AddNodes treats as no saved nodes.
				_infos = null;
				if (value.Contains(SETTINGS_PROPERTY))
					_infos = value[SETTINGS_PROPERTY] as NodeInfo[];
			}
		}

		#endregion

		#region IXmlSerializerTypeProvider Members

		public IEnumerable<Type> Types
		{
			get
			{
				Type[] types = new Type[] { typeof(NodeInfo[]), typeof(NodeInfo) };
				return types;
			}
		}

		#endregion

		#region IPlugInInfoProvider Members

		public virtual PlugInInfo[] GetInstalledPlugIns(CultureInfo cultureInfo)
		{
			return DeviceDriverManager.GetInstalledDeviceModels(cultureInfo);
		}

		#endregion

		#region INodeManager Implementation
		/// <summary>INodeManager implementation</summary>
		public INode[] Nodes
		{
			get
			{
				try
				{
					// Callers get a copy of the list, so later adds and removes do not change an
					// array already handed out.
					_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);
					return _nodeList.ToArray(typeof(INode)) as INode[];
				}
				finally
				{
					_nodeListLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>INodeManager implemenation</summary>
		INode INodeManager.Create(string description, string URI, string connectionURI, IDictionary properties)
		{
			// asserts
			if (description == null)
				throw new ArgumentNullException("description");
			if (URI == null)
				throw new ArgumentNullException("URI");
			if (connectionURI == null)
				throw new ArgumentNullException("connectionURI");
			// Names must be unique; a duplicate is rejected before any node is built.
			if (LookUp(description) != null)
				throw new CoreLocalisedException(RemotableResourceManager.Instance,
					"Error_Name_InUse", description);

			// check to make sure we're not over the license limit
			int maxNodes = MaxNodes;
			// With a licence limit of 3 and 3 nodes present, the fourth Create throws. Without a
			// licence the limit is Int32.MaxValue.
			if (Count >= maxNodes)
				throw new LocalisedException("Error_Max_Nodes_Reached", maxNodes);

			Node node = new Node(description, URI, connectionURI, Guid.NewGuid(), properties);
			node.Context = Context;

			try
			{
				// A node whose driver fails to initialise is still added, and it still counts
				// toward the licence limit.
				node.Init();
			}
			catch (Exception)
			{
				// in the case that the driver could not be initialized,
				// make it an "invalid.invalid" node
				node.SetConnection(String.Empty, null);
			}

			try
			{
				_nodeListLock.AcquireWriterLock(DEADLOCK_TIMEOUT);
				_nodeList.Add(node);
			}
			finally
			{
				_nodeListLock.ReleaseWriterLock();
			}

			// Listeners are told only after the node is in the list, so a lookup made in response
			// finds it.
			OnNetworkChanged(NetworkChangedEvent.ChangeHint.Add, node);

			return node;
		}

		/// <summary>INodeManager implemenation.</summary>
		bool INodeManager.Remove(INode node)
		{
			if (node == null)
				throw new ArgumentNullException("node");

			Node n = node as Node;
			if (n == null)
				throw new CoreLocalisedException(RemotableResourceManager.Instance, "String_Bad_Node");

			try
			{
				_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);
				// The reader lock is released before the removal starts, because removal takes the
				// writer lock.
				if (!_nodeList.Contains(node))
					return false;
			}
			finally
			{
				_nodeListLock.ReleaseReaderLock();
			}

			// this is a special case, as removing the node affects everything.
			// So it has to be done with no other activity occurring.

			CommandQueue queue = GetQueue(n);
			// With no queue the node is removed at once. Otherwise the removal is queued behind
			// any commands already pending on its connection.
			if (queue == null)
				PerformRemoveNode(n);
			else
			{
				// otherwise, put this on the node as a special command
				ICommandExecute cmd = new RemoveNodeCommand();

				// we can use this command as the queue was 'in sync' with the node list pre-removal
				Command command = new Command(cmd, n, Core.Utilities.SecurityHelper.SessionID, "RemoveNode", true);
				command.Submit();
			}

			// True means the removal was accepted; on the queued path it may not have run yet.
			return true;
		}

		public override int Count
		{
			get
			{
				try
				{
					_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);

					return _nodeList.Count;
				}
				finally
				{
					_nodeListLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// INodeManager implemenation.
		/// </summary>
		public INode LookUp(string name)
		{
			try
			{
				_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);

				foreach (Node node in _nodeList)
					if (node.Name == name)
						return node;

				return null;
			}
			finally
			{
				_nodeListLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// INodeManager implemenation.
		/// </summary>
		public INode LookUp(Guid nodeID)
		{
			try
			{
				_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);

				foreach (Node node in _nodeList)
					if (node.ID == nodeID)
						return node;

				return null;
			}
			finally
			{
				_nodeListLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Gets a snapshot of a node.
		/// </summary>
		/// <param name="node">The node to snapshot.</param>
		/// <param name="hint">The hint for the snapshot.</param>
		/// <returns>A NodeSnapshot that is a snapshot of the node.</returns>
		public NodeSnapshot GetSnapshot(INode node, NodeSnapshotHint hint)
		{
			// Only create an extended snapshot if it has a bag.
			if ((hint & NodeSnapshotHint.Extended) == NodeSnapshotHint.Extended)
			{
				// An extended snapshot needs a PropertyBag, so any other property object gives a
				// plain snapshot even when Extended is requested.
				PropertyBag bag = node.Properties as PropertyBag;
				if (bag != null)
					return new NodeSnapshot(node, bag.Dictionary);
			}

			// don't hand back an extended snapshot object if we don't have properties.
			return new NodeSnapshot(node);
		}

		/// <summary>
		/// Gets all of the snapshots for the nodes.
		/// </summary>
		/// <param name="hint">The snapshot hint to use.</param>
		/// <returns>All of the node snapshots.</returns>
		public NodeSnapshotCollection GetAllSnapshots(NodeSnapshotHint hint)
		{
			INode[] nodes = Nodes;

			NodeSnapshot[] snapshots = new NodeSnapshot[nodes.Length];

			for (int i = 0; i < nodes.Length; i++)
				snapshots[i] = GetSnapshot(nodes[i], hint);

			return new NodeSnapshotCollection(snapshots);
		}

		/// <summary>
		/// IPlugInFactoryProvider implementation
		/// </summary>
		public virtual string GetPlugInUIFactory(string uri)
		{
			// special cases: if things are absolutely not there, provide these synthetic factories
			if (uri == "Node.Unlicensed" || uri == "Node.Error")
				return "PresenterLookUpTable.XML";

			return DeviceDriverManager.GetPlugInUIFactory(Context.TypeProvider, uri);
		}
		#endregion

		#region ISubscriber Members

		public void EventFired(IEvent e)
		{
			// Only licence changes other than Notification re-run InitNodes, which blocks this
			// thread until every queued Init has finished.
			LicenseEvent le = e as LicenseEvent;
			if (le == null)
				return;

			// it's only interested in modifications
			if (le.EventType == LicenseEvent.Type.Notification)
				return;

			// when the license changes, we need to re-evaluate all the nodes to
			// determine if they are licensed.
			InitNodes();
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// dispose of everything
			foreach (Node node in _nodeList)
				node.Dispose();
		}
		#endregion

		#region Methods
		/// <summary>
		/// This method gets called from Node; see its use there.
		/// </summary>
		public bool IsPolling
		{
			get { return PollingManager.IsPolling; }
		}

		/// <summary>
		/// Gets the queue for the node.
		/// </summary>
		/// <param name="node">The node we're interested in.</param>
		/// <returns>A command queue for the node.</returns>
		internal CommandQueue GetQueue(Node node)
		{
			// A node with no driver, connection or root connection has no queue; callers take null
			// as a reason to act directly.
			if (node == null)
				return null;

			if (node.Driver == null)
				return null;

			if (node.Driver.Connection == null)
				return null;

			// we need the root
			IConnection rootConn = node.Driver.Connection.Root;
			if (rootConn == null)
				return null;

			// using a reader locker until we can determine if we need to add a queue
			bool requiredUpgrade = false;
			
			try
			{
				_commandQueueLock.AcquireReaderLock(DEADLOCK_TIMEOUT);

				// try to lookup a queue for the connection
				CommandQueue cq;
				// Queues are keyed by root connection, so nodes sharing a root share one queue.
				if (!_commandQueues.TryGetValue(rootConn, out cq))
				{
					// An upgrade can briefly give up the reader lock, so another thread may add
					// the queue first; hence the second lookup.
					_commandQueueLock.UpgradeToWriterLock(DEADLOCK_TIMEOUT);
					requiredUpgrade = true;

					// recheck once we have the lock
					if (!_commandQueues.TryGetValue(rootConn, out cq))
					{
						cq = new CommandQueue(Context.Events);
						_commandQueues.Add(rootConn, cq);

						// The Removed handler drops the queue when its root connection goes away.
						// Only the thread that adds the queue subscribes, so it runs once.
						rootConn.Removed += conn_ConnectionRemoved;
					}
				}

				return cq;
			}
			finally
			{
				// pop back the locks
				if (requiredUpgrade)
					_commandQueueLock.ReleaseWriterLock();
				else
					_commandQueueLock.ReleaseReaderLock();
			}
		}

		public static NodeManager Instance
		{
			// The first read constructs a manager, and its constructor stores it, so later reads
			// return that same one.
			get { return _instance ?? new NodeManager(); }
		}

		/// <summary>
		/// This is only here because RemoveNodeCommand is another assembly.
		/// </summary>
		/// <param name="node"></param>
		public void PerformRemoveNode(INode node)
		{
			try
			{
				_nodeListLock.AcquireWriterLock(DEADLOCK_TIMEOUT);
				// Only the list change is done under the lock; cleanup and the event run after it
				// is released.
				_nodeList.Remove(node);
			}
			finally
			{
				_nodeListLock.ReleaseWriterLock();
			}

			Node n = node as Node;
			if (n != null)
				n.Remove(); // clean up

			OnNetworkChanged(NetworkChangedEvent.ChangeHint.Remove, node);
		}

		public override INode[] Instances
		{
			get
			{
				try
				{
					_nodeListLock.AcquireReaderLock(DEADLOCK_TIMEOUT);
					return _nodeList.ToArray(typeof(INode)) as INode[];
				}
				finally
				{
					_nodeListLock.ReleaseReaderLock();
				}
			}
		}
		#endregion

		#region Helper Methods
		protected virtual void OnNetworkChanged(NetworkChangedEvent.ChangeHint hint, INode node)
		{
			IEvent nce = new NetworkChangedEvent(RemotableResourceManager.Instance,
				this, hint, node);

			Context.Events.Publish(nce);
		}

		private void AddNodes()
		{
			// clear out the current list
			foreach (Node node in _nodeList)
				node.Dispose();

			_nodeList.Clear(); // don't bother shrinking the list for now

			// create some nodes from the saved info
			if (_infos == null)
				_infos = new NodeInfo[0]; // this can be the case when opened for the first time

			// Capacity is set to the saved count so the list does not grow while nodes are added.
			_nodeList.Capacity = _infos.Length;

			// always create the drivers, but defer the Init() overload to an async mode,
			// as event notifications may occur during the init phase.
			foreach (NodeInfo info in _infos)
			{
				try
				{
					// One bad NodeInfo is logged and skipped, so the remaining saved nodes still
					// load.
					Node node = new Node(info);
					node.Context = Context;
					AddNode(node);
				}
				catch (Exception x)
				{
					// don't let one bad egg spoil the whole thing
					_log.Error(x);
				}
			}

			Array.Sort(_infos, new NodeSortComparer());

			InitNodes();
		}

		private void InitNodes()
		{
			// groups nodes by normal or unlicensed. Nodes not in the normal state are
			// queued for asynchronous processing.
			int limit = MaxNodes;
		   List<Node> nodes = new List<Node>();
			// Only the first `limit` nodes in list order count toward the licence. With limit 2
			// and 4 nodes, the last 2 become Unlicensed. Nodes already Normal count but are not
			// re-initialised.
			int count = 0;
			foreach (Node node in _nodeList)
			{
				// handle license limit
				if (count >= limit)
					node.State = State.Unlicensed;
				else
				{
					// queue nodes that actually need to be initialized to do so
					// asynchronously prior to returning from this call
					if (node.State != State.OK)
						nodes.Add(node);

					count++;
				}
			}
			InitNodesAsync(nodes);
		}

		private static void InitNodesAsync(List<Node> nodesToInit)
		{
			// With nothing to initialise there is no wait handle to create and no wait.
			if (nodesToInit.Count == 0)
				return;

			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				int countDone = 0;

				WaitCallback callback = delegate(object state)
				{
					Node node = (Node)state;
					try
					{
						node.Init();
					}
					catch (Exception x)
					{
						_log.Error(x);
					}
					// Init calls run at the same time on pool threads, so the count is incremented
					// atomically. Failures count too, so the wait below still ends.
					if (Interlocked.Increment(ref countDone) == nodesToInit.Count)
						done.Set();
				};

				foreach (Node node in nodesToInit)
					ThreadPool.QueueUserWorkItem(callback, node);

				// Returns only after every queued Init has run.
				done.WaitOne();
			}
		}

		private static int MaxNodes
		{
			get
			{
				// if licensing is not turned on, just set to the max
				ILicense ec = SecurityHelper.License;
				// Without a licence the node count is treated as unlimited.
				if (ec == null)
					return Int32.MaxValue;

				StockFeatures sf = new StockFeatures(ec);
				return sf.MaxNodes;
			}
		}

		/// <summary>
		/// This event is called when system properties change, so that
		/// the polling strategy can be updated.
		/// </summary>
		/// <param name="e"></param>
		private void eventManager_SystemPropertyChanged(IEvent e)
		{
			SystemPropertyChangedEvent spe = e as SystemPropertyChangedEvent;
			if (spe == null)
				return;

			// look for the PollingStrategy property
			bool found = false;
			foreach (Api.Devices.ChangedProperty propertyChange in spe.Properties)
			{
				if (propertyChange.Name == POLLING_STRATEGY_KEY)
				{
					found = true;
					break;
				}
			}

			if (found)
				UpdatePollingStrategy();
		}

		private void UpdatePollingStrategy()
		{
			IPollingStrategy strategy = null;
			try
			{
				ISystemProperties properties = (ISystemProperties)Context.SystemServiceContainer.GetService("SystemProperties");
				string strategyType = properties[POLLING_STRATEGY_KEY] as string;
				// An empty or missing setting falls back to the minimum-time strategy by name.
				if (string.IsNullOrEmpty(strategyType))
					strategyType = DEFAULT_STRATEGY;

				if (!string.IsNullOrEmpty(strategyType))
					strategy = TypeProvider.CreateInstance<IPollingStrategy>(strategyType);
			}
			catch (Exception)
			{
				// nothing we can do, use the default
			}

			// If the type cannot be created or the lookup throws, the built-in strategy is used,
			// so PollingManager always gets a non-null strategy here.
			if (strategy == null)
				strategy = new MinimumTimePollingStrategy();

			// need to initialize the strategy
			ISystemServiceInit init = strategy as ISystemServiceInit;
			if (init != null)
			{
				IServiceContainer container = (IServiceContainer) Context.GetService(typeof (IServiceContainer));
				init.Initialize(container);
			}

			PollingManager.Strategy = strategy;
		}

		private void AddNode(INode node)
		{
			if (node == null) return; // nothing to add
			// Skipping duplicates keeps a node that appears twice in the saved settings from being
			// added twice.
			if (_nodeList.Contains(node)) return; // it's there already

			_nodeList.Add(node);
		}
		#endregion

		public string GetName(CultureInfo ci)
		{
			return GlobalResourceManager.GetString(ci, "Network");
		}

		/// <summary>
		/// Fires when a terminal connection is removed. This is used for memory cleanup.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void conn_ConnectionRemoved(object sender, EventArgs e)
		{
			IConnection conn = sender as IConnection;
			// Unhooking first means each subscription handles the removal only once.
			conn.Removed -= conn_ConnectionRemoved;

			CommandQueue queue;
			try
			{
				_commandQueueLock.AcquireWriterLock(DEADLOCK_TIMEOUT);
				queue = _commandQueues[conn];
				_commandQueues.Remove(conn);
			}
			finally
			{
				_commandQueueLock.ReleaseWriterLock();
			}

			// NOTE: we cannot clear while holding the lock
			// because the thread firing this is also the one running the command queue - so it must not be blocked!
			queue.Clear();
		}
	}
}
