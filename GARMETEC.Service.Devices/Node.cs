/*
 * Wraps one device driver so the rest of the service can use it as a node. It supplies the node's
 * property bag and saved configuration, attaches a connection, and exposes verbs, commands,
 * configuration, file paths and services to callers. The parameterless Init must run after either
 * constructor: it creates the driver, the verb factory and the connection, then sets State to OK.
 * Remove lets the driver react and then disposes everything. Connection changes are queued as a
 * SetConnectionCommand, or run directly when there is no queue, and end in InternalSetConnection.
 * A static map shared by all nodes records which node first added each connection URI, so only
 * that node removes it.
 */
namespace GARMETEC.Service.Devices
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Globalization;
  using System.IO;
  using System.Threading;
  using GenUtils;
  using GARMETEC.LocalisationServices;
  using GARMETEC.PlugIns;
  using GARMETEC.Service.Api;
  using GARMETEC.Service.Api.Control;
  using GARMETEC.Service.Api.Data;
  using GARMETEC.Service.Api.Devices;
  using GARMETEC.Service.Api.Utilities;
  using GARMETEC.Service.Core.Interfaces;
  using GARMETEC.Service.Core.Utilities;
  using GARMETEC.Service.Devices.Connections;
  using GARMETEC.Service.Devices.Interfaces;
  using GARMETEC.Service.Devices.Nodes;
  using GARMETEC.NGC.Interfaces.Utilities;
  using GARMETEC.NGC.Interfaces.Private.Utilities;

  /// <summary>
  /// The node implements most of the services it hands out itself, so GetService and Config can
  /// return the node instance for many requests.
  /// </summary>
  internal class Node : PlugIn<INode>,
                        INode, IPlugIn, INodeCallback, IConfigurable, INodeConfig, IServiceProvider,
                        ICommandTarget, IDownloadJobService, IConnectionRegistration, ICommandService, IPathService, IErrorReportService
  {
    /// <summary>
    /// Maps each connection URI to the ID of the node that first recorded it through
    /// CreateConnection or DisableConnection. It is shared across all nodes and guarded by locking
    /// the dictionary itself. RemoveConnection reads it so a node leaves alone any connection that
    /// another node recorded.
    /// </summary>
    private static readonly IDictionary<string, Guid> _addedConnections = new Dictionary<string, Guid>();

    /// <summary>
    /// Main constructor, ensures all required members are passed in. Used when the user adds
    /// a device.
    /// </summary>
    public Node(string description, string URI, string connectionURI, Guid id, IDictionary driverConfiguration) :
      base(NodeManager.Instance, URI, id, description, "Nodes")
    {
      // Only stores values here; no driver or connection exists until the parameterless Init is
      // called.
      Init(description, id, connectionURI, driverConfiguration);
    }

    /// <summary>
    /// Main constructor, ensures all required members are passed in. Used when node is restored
    /// from persistent storage.
    /// </summary>
    public Node(NodeInfo ni) :
      base(NodeManager.Instance, ni.URI, ni.NodeID, ni.Description, "Nodes")
    {
      // On restore, the saved property bag becomes the driver configuration passed to Init.
      Init(ni.Description, ni.NodeID, ni.ConnectionURI, ni.PropertyBag);
    }

    private void Init(string name, Guid nodeID, String connectionURI, IDictionary configuration)
    {
      m_PropertyBag["Description"] = name;
      m_PropertyBag["NodeID"] = nodeID;
      _driverConfiguration.SetProperties(configuration);
      _connectionURI = connectionURI;
      // Subscribed after the two seeding assignments; from here on, bag updates are republished as
      // StatusEvents by OnPropertyBagUpdate.
      m_PropertyBag.Updated += new PropertyBagUpdated(OnPropertyBagUpdate);
    }

    // called after the node has been restored via Persistence or created by the user.
    public void Init()
    {
      // The driver type comes from base.URI rather than the overridden URI, so the State-dependent
      // placeholder strings never reach the driver manager.
      m_DeviceDriver = DeviceDriverManager.CreateDriver(base.URI);
      IConfigurable driverConfigurable = Driver as IConfigurable;
      if (driverConfigurable != null)
      {
        // A driver that implements IConfigurable receives the saved configuration here. From then
        // on, the Configuration property reads and writes go to the driver instead of
        // _driverConfiguration.
        driverConfigurable.Configuration = _driverConfiguration.CloneDictionary();
      }
      using (LegacyLock.Lock(Driver))
        Driver.Init(m_PropertyBag, this);
      // _eventManager must be assigned before SubscribeToPacketEvents, which subscribes through
      // it.
      _eventManager = Context.GetService(typeof(IEventManager)) as IEventManager;
      _verbFactory = new VerbFactory(this, this, Driver, _eventManager);

      // The connection is set only after the driver exists, because InternalSetConnection stops
      // early when Driver is null.
      IConnection connection = CreateConnection(_connectionURI);
      InternalSetConnection(connection);

      ILifetime lifetime = Driver as ILifetime;
      if (lifetime != null)
        lifetime.OnCreated();

      SubscribeToPacketEvents();

      // _state starts as Error, so URI reports "Node.Error" until Init gets this far.
      State = State.OK;
    }

    // called when node is removed from NetworkModel (specifically called when NetworkModel.doRemoveNode called).
    public void Remove()
    {
      // The driver is notified while its connection and configuration are still attached; Dispose
      // then detaches and releases them.
      ILifetime lifetime = Driver as ILifetime;
      if (lifetime != null)
        lifetime.OnRemoved();

      Dispose();
    }

    /// <summary>
    /// Packet republishing is wired only for drivers that implement IPacketEvent. It also listens
    /// for SubscriptionEvents so that it republishes only while someone subscribes to this node's
    /// packet IDs.
    /// </summary>
    private void SubscribeToPacketEvents()
    {
      if (Driver == null)
        return;
      var driverPackets = Driver as IPacketEvent;
      if (driverPackets == null)
        return;

      driverPackets.PacketReceived += new EventHandler<PacketInformationEventArgs>(OnPacketReceived);
      driverPackets.PacketSent += new EventHandler<PacketInformationEventArgs>(OnPacketSent);

      _eventManager.Subscribe(new EventDelegate(OnSubscriptionEvents), typeof(SubscriptionEvent));

    }

    /// <summary>
    /// A subscribe or unsubscribe for either of this node's two packet event IDs sets the flag and
    /// the driver's LogPackets. The latest such event wins, whichever ID it names.
    /// </summary>
    private void OnSubscriptionEvents(IEvent e)
    {
      SubscriptionEvent subscriptionEvent = e as SubscriptionEvent;
      if (subscriptionEvent == null)
        return;
      if (subscriptionEvent.EventID == StockEvents.GetPacketEventID(this, true)
        || subscriptionEvent.EventID == StockEvents.GetPacketEventID(this, false))
      {
        bool subscribed = subscriptionEvent.State == SubscriptionEvent.SubscriptionState.Subscribe;
        lock (_firePacketEventsSync)
        {
          _firePacketEvents = subscribed;
        }
        IPacketEventEx packetEventEx = Driver as IPacketEventEx;
        if (packetEventEx != null)
          packetEventEx.LogPackets = subscribed;
      }
    }

    private void UnsubscribeFromPacketEvents()
    {
      var driverPackets = Driver as IPacketEvent;
      if (driverPackets == null)
        return;

      driverPackets.PacketReceived -= new EventHandler<PacketInformationEventArgs>(OnPacketReceived);
      driverPackets.PacketSent -= new EventHandler<PacketInformationEventArgs>(OnPacketSent);

      _eventManager.Unsubscribe(new EventDelegate(OnSubscriptionEvents), typeof(SubscriptionEvent));
    }

    /// <summary>
    /// The lock only guards the flag read; publishing happens outside it. Every packet goes to the
    /// ID built with true. The ID built with false gets it only when the current command is not
    /// named "Poll".
    /// </summary>
    private void OnPacketReceived(object sender, PacketInformationEventArgs args)
    {
      lock (_firePacketEventsSync)
      {
        if (!_firePacketEvents)
          return;
      }
      IEvent @event = new PacketReceivedEvent(this, args.Information);
      Context.Events.Publish(StockEvents.GetPacketEventID(this, true) ,@event);
      if (!IsPolling)
        Context.Events.Publish(StockEvents.GetPacketEventID(this, false), @event);
    }

    private void OnPacketSent(object sender, PacketInformationEventArgs args)
    {
      lock (_firePacketEventsSync)
      {
        if (!_firePacketEvents)
          return;
      }
      IEvent @event = new PacketSentEvent(this, args.Information);
      Context.Events.Publish(StockEvents.GetPacketEventID(this, true), @event);
      if (!IsPolling)
        Context.Events.Publish(StockEvents.GetPacketEventID(this, false), @event);
    }

    /// <summary>
    /// Looks the verb up for the current caller. A driver that offers no "Init" verb gets nothing
    /// queued.
    /// </summary>
    private void QueueInitCommand()
    {
      IVerb verb = Verbs.Get("Init");
      if (verb != null)
      {
        ICommand command = verb.CreateCommand();
        command.Submit();
      }
    }

    #region Implementation
    public State State
	  {
		  get { return _state; }
		  set { _state = value; }
	  }

	  /// <summary>
	  /// Looked up again on every access and may be null. InternalSetConnection reads it before and
	  /// after a connection change, so the queue returned can differ once the connection changes.
	  /// </summary>
	  internal CommandQueue Commands
    {
      get { return NodeManager.Instance.GetQueue(this); }
    }

    public IDeviceDriver Driver
    {
      get { return m_DeviceDriver; }
    }

    // try getting config properties out of the driver. 
    // If the driver is disabled, then use the saved configuration.
    public IDictionary Configuration
    {
      // A driver that implements IConfigurable is the live source. Otherwise, for example before
      // Init or after Dispose, the saved configuration is returned.
      get 
      { 
        IConfigurable c = Driver as IConfigurable;
        if (c != null)
          return c.Configuration;
        
        return _driverConfiguration.CloneDictionary(); 
      }

      // Writes go to the driver when it is IConfigurable; otherwise they update the saved
      // configuration that Init will later hand to the driver.
      set 
      {
        IConfigurable c = Driver as IConfigurable;
        if (c != null)
          c.Configuration = value;
        else
          _driverConfiguration.SetProperties(value);
      }
    }

    public INodeConfig Config  { get { return this; } }
    
    /// <summary>
    /// Builds the snapshot used for persistence. The driver's live connection URI is preferred over
    /// the stored _connectionURI when both exist.
    /// </summary>
    public NodeInfo GetNodeInfo()
    {
      string nodeConnectionUri = _connectionURI;
      if (Driver != null && Driver.Connection != null)
      {
        nodeConnectionUri = Driver.Connection.URI;
      }
      return new NodeInfo(Name, ID, base.URI, nodeConnectionUri, Configuration);
    }

    internal bool InternalPoll()
    {
      // The flag is set before the lookup, so a driver without IVerbFactory or without a "Poll"
      // verb is searched only once; every later call returns false.
      if (!_pollVerbCached)
      {
        _pollVerbCached = true;
        IVerbFactory driverVerbFactory = Driver as IVerbFactory;
        if (driverVerbFactory == null)
          return false;
        IVerbExecute[] verbs = driverVerbFactory.CreateVerbs();
        foreach (IVerbExecute verb in verbs)
          if (verb.Name == "Poll")
          {
            _pollVerb = verb;
            break;
          }
      }
      if (_pollVerb == null)
        return false;
      // The poll verb is not expected to have any parameters.
      ICommandExecute commandExecute= _pollVerb.CreateCommand();
      // The command is named "Poll" so that IsPolling recognises it and packet events raised
      // during polling skip the ID built with false.
      Command command = new Command(commandExecute, this, Guid.Empty, _pollVerb.Name, false);
      command.Submit();
      return true;
    }

    protected override void Dispose(bool disposing)
    {
      try
      {
        // Order matters here. Packet handlers are detached first, then the current connection is
        // released, then the driver and its configuration are disposed.
        if (disposing)
        {
          m_PropertyBag.Updated -= new PropertyBagUpdated(OnPropertyBagUpdate);
          if (Driver != null)
          {
            UnsubscribeFromPacketEvents();
            // Swapping in a connection built from an empty URI makes InternalSetConnection close
            // and release the current connection. That connection is removed from
            // ConnectionManager unless another node recorded it.
            IConnection conn = CreateConnection(String.Empty);
            InternalSetConnection(conn);
            IDisposable driverDispose = m_DeviceDriver as IDisposable;
            if (driverDispose != null)
              driverDispose.Dispose();
            m_DeviceDriver = null;
            _driverConfiguration.Dispose();
          }
          if (_verbFactory != null)
          {
            _verbFactory.Dispose();
            _verbFactory = null;
          }
        }
      }
      finally
      {
        // Runs even if teardown throws, so the base plug-in is always disposed.
        base.Dispose(disposing);
      }
    }

    public void SubmitCommand(ICommand command)
    {
      if (Commands == null)
        throw new CoreLocalisedException(
          new RemotableResourceManager(), "Error_Command_No_Queue");
      // Only the concrete Command type can be queued; any other ICommand implementation is
      // rejected with ArgumentOutOfRangeException.
      Command newCommand = command as Command;
      if (newCommand == null)
        throw new ArgumentOutOfRangeException("command");
      Commands.Submit(newCommand);
    }

	  public bool CommandQueueEmpty
	  {
      get
      {
        // False here means "not known to be empty": a missing queue and an exception while reading
        // it both give false.
        try
        {
          if (Commands == null)
            return false;
          return Commands.IsEmpty;
        }
        catch
        {
          return false;
        }
      }
	  }
    #endregion
    #region INode Members
    override public string URI
    {
      get
      {
        // Placeholder strings replace the real URI in the Error and Unlicensed states. Internal
        // lookups such as DriverFilePath use base.URI and still see the real type id.
        string uri = base.URI;
        if( State == State.Error )
          return "Node.Error";
        if(State == State.Unlicensed )
          return "Node.Unlicensed";
        return uri;	
      }
    }
    public IPropertyBag Properties
    {
      get { return m_PropertyBag; }
    }

    public VerbCollection Verbs
    {
      get
      {
        // The verb list is filtered per caller. Before Init or after Dispose, an empty collection
        // is returned.
        ISecurityToken callerSecurityToken = SecurityHelper.CallContext; // The user executing this code.
        if (_verbFactory == null)
          return new VerbCollection();
        return _verbFactory.GetVerbs(callerSecurityToken);
      }
    }

    public IResourceManager Resources
    {
      get
      {
        // Chosen once on first read and then cached. A driver that is itself an IResourceManager
        // is wrapped in a proxy; otherwise the global remotable instance is used.
        if (m_Resources == null)
        {
          IResourceManager nodeResourceManager = Driver as IResourceManager;
          // Create Resource Manager proxy object when driver provides a valid Resource Manager
          if (nodeResourceManager != null)
          {
            m_Resources = new ResourceManagerProxy(nodeResourceManager);
          }
          // Default to the GlobalResourceManager
          else
          {
            m_Resources = RemotableResourceManager.Instance;
          }
        }
        return m_Resources;
      }
    }

    public string ConnectionURI
    {
      get { return _connectionURI; }
    }

    internal void SetConnection(string uri, EventHandler completed)
    {
      // don't change if the URI is the same.
      if (_connectionURI == uri)
        return;

      IConnection newConnection = CreateConnection(uri);
      SetConnection(newConnection, true, completed);
    }

    public bool Enabled
    {
      get
      {
        // Connection is empty when it is being initialised for the first time from the network model
        // file.
        if (string.IsNullOrEmpty(_connectionURI))
          return true;

        // get factory id from connection URI
        try
        {
            // The first token's factory id decides the answer. An empty token list or the id
            // "DisabledConnection" gives false. For example, a URI whose first token parses to
            // "DisabledConnection" reports the node as disabled.
            TypeIdTokenCollection tokenCollection = TypeIdParser.Parse(_connectionURI);
            return tokenCollection.Count > 0 && tokenCollection[0].FactoryId != "DisabledConnection";
        }
        catch
        {
            // treat parse issues, probably lack of factory plugin, as disabled connection
            return false;
        }
      }
    }

    internal void SetEnabledState(bool newState, EventHandler completed)
    {
      // Even when nothing changes, the callback runs on a thread-pool thread. Callers therefore
      // always get it asynchronously, just as on the queued path.
      if (newState == Enabled)
      {
        if (completed != null)
        {
          ThreadPool.QueueUserWorkItem((w) => completed(this, EventArgs.Empty));
        }
        return;
      }

      // The current URI is wrapped as a disabled or enabled connection, and the swap is queued as
      // a SetConnection command.
      if (newState == false)
        this.SetConnection(DisableConnection(), true, completed);
      else
        this.SetConnection(EnableConnection(), true, completed);
    }

    #endregion
    #region IServiceProvider Members

    public object GetService(Type serviceType)
    {
      if (serviceType == null)
        throw new ArgumentNullException("serviceType");
      // Checks run in order, and IsAssignableFrom means any type the node is assignable to, such
      // as INode, IServiceProvider or object, returns the node itself. Only exact IDictionary
      // requests reach the configuration through the check below; all other unmatched types fall
      // through to Context.
      if (serviceType.IsAssignableFrom(typeof(Node)))
        return this;
      if(serviceType.IsAssignableFrom(typeof(PropertyBag)))
        return Properties;
      if(serviceType.IsAssignableFrom(Resources.GetType()))
        return Resources;
      if(serviceType.IsAssignableFrom(typeof(IPlugInConfig)))
        return _driverConfiguration;
      if (serviceType == typeof(IDictionary))
        return _driverConfiguration;

      return Context.GetService(serviceType);
    }

    #endregion

    #region IDownloadJobService members
    /// <summary>
    /// RequestJob and OnChangedJob publish the same event for every group containing this node,
    /// differing only in the boolean flag. An empty job ID publishes nothing.
    /// </summary>
    public void RequestJob(string jobid, string username)
    {
      if (String.IsNullOrEmpty(jobid))
        return;
      MachineGroupSelectEvent evt = new MachineGroupSelectEvent(jobid, this, Groups, true, username);
      Context.Events.Publish(evt);
    }

    public void OnChangedJob (string jobid, string username)
    {
      if (String.IsNullOrEmpty(jobid))
        return;
      MachineGroupSelectEvent evt = new MachineGroupSelectEvent(jobid, this, Groups, false, username);
      Context.Events.Publish(evt);
    }

    public IJobInstance GetJob(string jobid, IErrorLog errLog)
    {
      JobInstance jobInstance= null;
      // A local log stands in for a null one, so failures are still gathered for the summary event
      // below.
      if (errLog == null)
        errLog = new NGC.Interfaces.Utilities.ErrorLog();
      // Failures are recorded in errLog instead of thrown, and jobInstance stays null on any of
      // them.
      try
      {
        IJobSource jobSource = ConnectivityClient.Service.JobSourceManager.LookUp(this);
        if (jobSource == null)
        {
          errLog.Add(CmdMsg.Error(NGC.Interfaces.Utilities.RemotableResourceManager.Instance, "NoJobSource", Name));
        }
        else
        {
          Job job = jobSource.GetJobInfo(jobid);
          if (job == null)
            errLog.Add(CmdMsg.Error(NGC.Interfaces.Utilities.RemotableResourceManager.Instance,
              "Error_JobID_Not_Found", jobid));
          else
          {
            IResourceRepository repository = ConnectivityClient.Service.ResourceRepositoryManager.Lookup ( jobSource.ResourceRepositoryID);
            jobInstance = JobBuilder.GetJob(job, repository, errLog);
          }
        }
      }
      catch (System.Exception)
      {
        errLog.Add(CmdMsg.Error(NGC.Interfaces.Utilities.RemotableResourceManager.Instance,
          "SelectJobCommandBuilder_UnknownError"));
      }
      try
      {
        // Publish event for ErrorLog displaying the file the job was downloaded from
        CmdMsgType worstErrorType = (errLog.Count(CmdMsgType.Error) > 0) ? CmdMsgType.Error :
          (errLog.Count(CmdMsgType.Warning) > 0) ? CmdMsgType.Warning : CmdMsgType.Information;

        CmdMsg msg = new CmdMsg(worstErrorType, NGC.Interfaces.Utilities.RemotableResourceManager.Instance, "String_JobLookup_Details",
                                                  Name, jobid);
        if (worstErrorType == CmdMsgType.Error || worstErrorType == CmdMsgType.Warning)
        {
          ErrorOrWarningEvent evt = new ErrorOrWarningEvent(
            NGC.Interfaces.Utilities.RemotableResourceManager.Instance,
            msg, errLog.Messages, "String_JobLookup", this);
          Context.Events.Publish(evt, Guid.Empty);
        }
      }
      catch (Exception )
      {
        // Ignore any issues, we don't want this to stop job downloading.
      }

      return jobInstance;
    }

    #endregion

    #region IParentStateProvider Member

    /// <summary>
    /// Creates a parent state for later restoration.
    /// </summary>
    /// <returns></returns>
    public virtual IParentState CreateState()
    {
      // Captures this node as the parent state for later restoration.
      return new CommandQueue.ParentState(this);
    }
    #endregion

    #region IConnectionRegistration Members

    public void RegisterConnection(string uri, EventHandler<ConnectionCreatedEventArgs> createdHandler)
    {
      // Both registration methods only forward to the shared ConnectionManager.
      ConnectionManager.Instance.RegisterConnection(uri, createdHandler);
    }

    public void UnregisterConnection(string uri)
    {
      ConnectionManager.Instance.UnregisterConnection(uri);
    }

    #endregion

    #region ICommandExecuteService Member

    public void Submit(ICommandExecute command)
    {
      if (command == null)
        throw new ArgumentNullException("command");
      // The new command inherits the session ID of the command currently executing, or Guid.Empty
      // when none is running. Commands a driver submits mid-execution therefore share that
      // session.
      Command currentCommand = Commands.CurrentCommand;
      Guid sessionID = (currentCommand == null) ? Guid.Empty : currentCommand.SessionID;
      Command newCommand = new Command(command, this, sessionID, String.Empty, true);
      newCommand.Submit();
    }
    #endregion

    #region IPathService Members

    public string InstanceFilePath
    {
      get
      {
        // Per-node folder: the settings path, then "Drivers", then this node's ID.
        return Path.Combine(NGWSettingsDriversPath, ID.ToString());       
      }
    }

    public string DriverFilePath
    {
      get
      {
        // Per-driver-type folder keyed by the factory id of the node's type URI. All nodes of the
        // same driver type share it.
        TypeIdToken tok = TypeIdParser.ParseToken(base.URI);
        return Path.Combine(NGWSettingsDriversPath, tok.FactoryId);
      }
    }

    private static string NGWSettingsDriversPath
    {
      get
      {
        return Path.Combine(NGWEnvironment.SettingsPath, "Drivers");
      }
    }

    #endregion

    #region IErrorReportService Members

    /// <summary>
    /// Used by the driver to report back an error, warning, or info message.
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="details"></param>
    public void Report(ICmdMsg msg, ICmdMsg[] details)
    {
      // The driver's message is wrapped with the "DeviceNamed" resource and this node's name
      // before publishing.
      ErrorOrWarningEvent evt = new ErrorOrWarningEvent(RemotableResourceManager.Instance, msg, details, "DeviceNamed", new object[] { Name }, this);
      Context.Events.Publish(evt);
    }

    #endregion

    #region IName Members

    override public string GetName(CultureInfo ci)
    {
      // Formats the display name through the "NodeDescription" resource for the given culture.
      return GlobalResourceManager.Format(ci, "NodeDescription", Name);
    }


    #endregion

    #region IConfigurable Members
    // for legacy support, we need to use a local instance of plugin config, containing name/value pairs. 
    // this was supported by the GarmetecGateway config class as this allowed name/value pairs or named configuration elements.
    // However, the new IPlugInConfig interface is better because it allows drag/drop with named configuration element, even with remotable contents.
    
    public object GetProperty(string name, object defaultValue)
    {
      // Name/value access is refused for drivers that implement IConfigurable; Supported reports
      // which case applies.
      IConfigurable driver = Driver as IConfigurable;
      if (driver != null)
        throw new InvalidOperationException("This operation is not supported for device drivers that implement IConfigurable. Please use the IPlugInConfiguration service instead.");

      return _driverConfiguration.GetProperty(name, defaultValue);
    }

    public void SetProperty(string name, object value)
    {
      IConfigurable driver = Driver as IConfigurable;
      if (driver != null)
        throw new InvalidOperationException("This operation is not supported for device drivers that implement IConfigurable. Please use the IPlugInConfiguration service instead.");

      // The value is not written here. It is queued as a SetConfigCommand with a one-entry
      // dictionary, so the change takes effect when the queue runs it.
      IDictionary dict = new HybridDictionary(1);
      dict.Add(name, value);
      SetConfigCommand command = new SetConfigCommand(this, this, Context.Events);
      command.Configuration = dict;
      this.Commands.Submit(new Command(command, this, SecurityHelper.SessionID, "SetConfig", true));
    }

    public bool Supported
    {
      get
      {
        IConfigurable driver = Driver as IConfigurable;
        // Also true when Driver is null, for example before Init or after Dispose.
        return driver == null; 
      }
    }

    #endregion

    #region ISystemServiceContainer Member

    public ISystemServiceContainer SystemServiceContainer
    {
      // Resolved through GetService, so the usual lookup order applies.
      get { return GetService(typeof(ISystemServiceContainer)) as ISystemServiceContainer; }
    }

    #endregion

    #region Privates

    private VerbFactory _verbFactory;
    private string _connectionURI;
    private IVerbExecute _pollVerb;
    /// <summary>
    /// Set once the Poll verb has been searched for, whether or not it was found.
    /// </summary>
    private bool _pollVerbCached;
    private IDeviceDriver m_DeviceDriver;
    /// <summary>
    /// Off until a SubscriptionEvent for one of this node's packet IDs arrives; read and written
    /// under _firePacketEventsSync.
    /// </summary>
    private bool _firePacketEvents = false;
    private readonly PropertyBag m_PropertyBag = new PropertyBag();
    private IResourceManager m_Resources;
    private IEventManager _eventManager;
    /// <summary>
    /// Error until Init completes, which makes URI return "Node.Error".
    /// </summary>
    private State _state = State.Error;
    private PlugInConfig _driverConfiguration = new PlugInConfig();
    private Object _firePacketEventsSync = new object();

    // we must not try to resolve a remote object to use the Lifetime lease.
    public override object InitializeLifetimeService()
    {
      // Returning null from InitializeLifetimeService gives the remoted node an infinite lease, so
      // it is not collected when the lease would expire.
      return null;
    }

    protected override void OnNameChanged(string oldName, string name)
    {
      // Updating Description also raises a StatusEvent through the property bag handler, before
      // the network and group rename events.
      m_PropertyBag["Description"] = name;
      Context.Events.Publish(new NetworkChangedEvent(RemotableResourceManager.Instance,
          NodeManager.Instance, NetworkChangedEvent.ChangeHint.Rename, this));
      FireNodeRenamedEvents();
      base.OnNameChanged(oldName, name);
    }

    private void FireNodeRenamedEvents()
    {
      IGroup[] groups = GroupManager.Instance.Groups;

      // One GroupChangedEvent is published for each occurrence of this node in each group.
      foreach (IGroup group in groups)
      {
        INode[] nodes = group.Nodes;
        foreach (INode node in nodes)
        {
          if (node == this)
          {
            Context.Events.Publish(new GroupChangedEvent(RemotableResourceManager.Instance,
              group, GroupChangedEvent.ChangeHint.Rename, node));
          }
        }
      }
    }


    /// <summary>
    /// Creates a connection instance with the specified connection configuration.
    /// The created connection object is auto-registered with the ConnectionManager object.
    /// </summary>
    /// <param name="deviceConUri">The connection configuration URI.</param>
    /// <returns>A new connection instance.</returns>
    private IConnection CreateConnection(string deviceConUri)
    {
      // Add this connection to the internal collection of added connections if it's not already there.
      lock (_addedConnections)
      {
        // Empty URIs are never recorded. The first node to create a given URI becomes its owner,
        // and later nodes creating the same URI do not replace it.
        if (!string.IsNullOrEmpty(deviceConUri) && !_addedConnections.ContainsKey(deviceConUri))
          _addedConnections.Add(deviceConUri, ID);
      }
      return ((IConnectionBuilder)ConnectionManager.Instance).Create(deviceConUri);
    }

    /// <summary>
    /// Creates a disabled connection instance to wrap the current connection configuration.
    /// The created connection object is auto-registered with the ConnectionManager object.
    /// </summary>
    /// <returns>A new disabled connection instance.</returns>
    private IConnection DisableConnection()
    {
      // The disabled connection's URI is recorded as owned by this node, so RemoveConnection on
      // this node may remove it later.
      IConnection conn = ((IConnectionBuilder)ConnectionManager.Instance).Disable(_connectionURI);
      lock (_addedConnections)
      {
        _addedConnections.Add(conn.URI, ID);
      }
      return conn;
    }

    /// <summary>
    /// Creates an enabled connection instance to wrap the current connection configuration.
    /// The created connection object is auto-registered with the ConnectionManager object.
    /// </summary>
    /// <returns>A new enabled connection instance.</returns>
    private IConnection EnableConnection()
    {
      // Unlike DisableConnection, the returned URI is not recorded in _addedConnections.
      return ((IConnectionBuilder)ConnectionManager.Instance).Enable(_connectionURI);
    }

    /// <summary>
    /// Removes the specified connection from the connection manager, if the connection
    /// was added to the driver instance of this node (see InternalSetConnection).
    /// </summary>
    /// <param name="deviceConUri"></param>
    private void RemoveConnection(string deviceConUri)
    {
      // Check if the connection being removed was newly created when the driver connection 
      // was set (see InternalSetConnection). Don't remove the connection if it was already 
      // added to the Connection Manager before the call to InternalSetConnection was made.
      Guid connectionOwner;
      bool isConnectionAdded;
      lock (_addedConnections)
      {
        // There are three cases. A URI that was never recorded is removed from the manager. One
        // recorded by this node has its entry dropped and is then removed. One recorded by another
        // node is left untouched.
        isConnectionAdded = _addedConnections.TryGetValue(deviceConUri, out connectionOwner);
        // Do not remove this connection from the connection manager if it was added by another
        // node.
        if (isConnectionAdded)
        {
          if (connectionOwner != ID)
            return;
          _addedConnections.Remove(deviceConUri);
        }
      }
      // Don't use this node's configuration parser when removing the connection. This is so that
      // even for disabled nodes, a driver connection created when it was enabled can be removed.
      ((IConnectionBuilder)ConnectionManager.Instance).Remove(deviceConUri);
    }

    private void SetConnection(IConnection newConnection, bool publish, EventHandler completed)
    {
      IEventPublisher eventPublisher = Context.Events;
      SetConnectionCommand command = new SetConnectionCommand(this, newConnection, publish, eventPublisher);
      // The handler is attached before the command is queued, so even a fast completion reaches
      // it.
      if (completed != null)
        CommandCompletedDispatcher.Subscribe(command, completed);
      CommandQueue commandQueue = Commands;
      if (commandQueue != null)
      {
        Command finalCommand = new Command(command, this, SecurityHelper.SessionID, "SetConnection", true);
        commandQueue.Submit(finalCommand);
      }
      else
        command.Perform();
    }

    internal void InternalSetConnection(IConnection newConnection)
    {
      // Runs both from queued SetConnection commands and directly from Init, Dispose and
      // OnConnectionRemoved; the lock serialises these swaps.
      lock (this)
      {
        if (newConnection == null) { return; }
        // The queue is captured before the change so pending commands can be moved afterwards.
        CommandQueue originalSourceCommandQueue = Commands;
        IConnection connection = Driver != null ? Driver.Connection : null;
        if (connection != null)
        {
          // Handlers are detached before the close and removal, so those steps do not reach
          // OnConnectionOpened or OnConnectionRemoved.
          connection.Opened -= new EventHandler(OnConnectionOpened);
          connection.Removed -= new EventHandler(OnConnectionRemoved);
          if (connection.IsOpen)
            connection.Close();
          RemoveConnection(connection.URI);
        }
        // The URI is stored even when there is no driver, so ConnectionURI and Enabled still
        // reflect the request.
        _connectionURI = newConnection.URI;
        // Driver may be null if device is not licensed, which in turn may result in disconnecting a connection.
        if (Driver == null)
          return;
        try
        {
          Driver.Connection = newConnection;
        }
        catch (Exception e)
        {
          try
          {
            // If the driver rejects the connection, an ErrorConnection carrying the message is
            // installed instead; a failure there is also swallowed.
            Driver.Connection = new ErrorConnection(_connectionURI, e.Message);
          }
          catch { }
        }
        // A connection with an empty URI is attached but never opened or watched. This is how
        // Dispose and OnConnectionRemoved detach a node.
        if (String.IsNullOrEmpty(newConnection.URI))
          return;
        Driver.Connection.Opened += new EventHandler(OnConnectionOpened);
        Driver.Connection.Removed += new EventHandler(OnConnectionRemoved);
        // Opening may raise Opened, which queues the driver's "Init" verb through
        // OnConnectionOpened.
        Driver.Connection.Open();
        CommandQueue newQueue = Commands;
        // Commands still waiting on the old queue move to the new one, if both exist.
        if (newQueue != null && originalSourceCommandQueue != null)
          originalSourceCommandQueue.MovePendingCommands(newQueue, this);
      }
    }

    private void OnConnectionOpened(object sender, EventArgs e)
    {
      // IsOpen is checked again because the event alone does not guarantee the connection is still
      // open.
      if (Driver.Connection.IsOpen)
        QueueInitCommand();
    }
    private void OnConnectionRemoved(object sender, EventArgs e)
    {
      // The removed connection is replaced by an empty-URI one, and a ConnectionChange network
      // event announces that the node lost its connection.
      IConnection conn = CreateConnection(String.Empty);
      InternalSetConnection(conn);
      IEvent evt = new NetworkChangedEvent(RemotableResourceManager.Instance, this,
        NetworkChangedEvent.ChangeHint.ConnectionChange, this);
      Context.Events.Publish(evt, SecurityHelper.SessionID);
    }

    protected void OnPropertyBagUpdate(ChangedProperty[] properties)
    {
      // Each batch of changed properties becomes one StatusEvent for this node.
      Context.Events.Publish(new StatusEvent(this, properties));
    }

    private bool IsPolling
    {
      get
      {
        // Depends on InternalPoll naming its command "Poll".
        Command currentCommand = Commands.CurrentCommand;
        if (currentCommand == null)
          return false;
        return currentCommand.Name == "Poll";
      }
    }

    private IGroup[] Groups
    {
      get
      {
        // Linear scan of every group, collecting those whose node list contains this node.
        ArrayList groups = new ArrayList ();
        foreach (IGroup group in GroupManager.Instance.Groups )
        {
          if (ArrayUtils.Contains(group.Nodes, this))
            groups.Add(group);
        }
        return (IGroup[])groups.ToArray(typeof(IGroup));
      }
    }

    /// <summary>
    /// A one-shot bridge from a command's Complete event to a plain EventHandler. The instance
    /// stays alive only through its subscription to the command.
    /// </summary>
    private class CommandCompletedDispatcher
    {
      public static void Subscribe(ICommandExecute command, EventHandler handler)
      {
        new CommandCompletedDispatcher(command, handler);
      }
      private CommandCompletedDispatcher(ICommandExecute command, EventHandler handler)
      {
        _command = command;
        _handler = handler;
        command.Complete += new EventHandler<CommandCompleteEventArgs>(OnCompleted);
      }
      private void OnCompleted(object sender, CommandCompleteEventArgs args)
      {
        // Unsubscribing first means the handler runs at most once. The sender passed on is the
        // dispatcher, not the node.
        _command.Complete -= new EventHandler<CommandCompleteEventArgs>(OnCompleted);
        if (_handler != null)
          _handler(this, EventArgs.Empty);
      }
      private readonly EventHandler _handler;
      private readonly ICommandExecute _command;
    }
    #endregion
  }
}
