/*
 * A system service that records, per group ID, whether machine-triggered group selection is
 * enabled, and runs that selection when a node asks for it. Initialize must come first, because
 * every other path reaches services through Context, which throws until the context exists. Start
 * subscribes to the "MachineGroupSelect" and "Group" event channels. A MachineGroupSelectEvent
 * gathers the eligible nodes of enabled groups, loads dynamic prompts from the service's storage
 * location and hands both to a new GroupSelector, while a group deletion drops that group's flag.
 * The flags are exposed and restored through Configuration as an array of GroupSelectInfo.
 */
using System.Collections;
using GARMETEC.Service.Api.Control;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Exceptions;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Interfaces;
using System;
using System.Threading;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Globalization;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Control.MachineGroupSelectManager.Properties;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public class MachineGroupSelectManager : MarshalByRefObject, IMachineGroupSelectManager, IPublisher, ISystemServiceInit, ISystemServiceController, ISystemService, IConfigurable, IXmlSerializerTypeProvider
	{
        #region IMachineGroupSelectManager

        public bool IsEnabled(IGroup group)
        {
            lock (this)
            {
                // Groups never configured, or removed after deletion, read as disabled.
                if (_groupsToEnabled.Contains(group.ID))
                {
                    return (bool)_groupsToEnabled[group.ID];
                }
            }
            return false;
        }

        public void SetEnabled(IGroup group, bool enabled)
        {
            lock (this)
            {
                // Monitor locks are reentrant, so calling IsEnabled under the same lock is
                // allowed; an unchanged value publishes no event.
                if (IsEnabled(group) == enabled) return;

                _groupsToEnabled[group.ID] = enabled;
                IEvent evt = new MachineGroupSelectChangedEvent(RemotableResourceManager.Instance, this, group, enabled);
                Context.Events.Publish("MachineGroupSelect", evt);
            }
        }

        #endregion

        #region ISystemService

        int ISystemService.Priority
        {
            get
            {
                // No priority
                return 0;
            }
        }

        string ISystemService.Name
        {
            get
            {
                return "Machine Group Select Manager";
            }
        }

        public void Initialize(IServiceContainer srvContainer)
        {
            _context = new MachineGroupSelectManagerContext(srvContainer, String.Empty);
        }
        #endregion

        #region IXmlSerializerTypeProvider
        /// <summary>
        /// Gets the types the specific class needs to XML Serialize
        /// </summary>
        public IEnumerable<Type> Types
        {
            get
            {
                // Lets the XML serializer handle the GroupSelectInfo[] stored under
                // SETTINGS_PROPERTY in Configuration.
                return new Type[] { typeof(GroupSelectInfo[]) };
            }
        }
        #endregion

        #region ISystemServiceController

        public void Start()
        {
            IEventManager eventManager = Context.GetService(typeof(IEventManager)) as IEventManager;
            // Without an event manager, the service subscribes to nothing and never reacts to
            // events.
            if (eventManager == null) return;
            eventManager.Subscribe(OnMachineTriggeredGroupSelect, "MachineGroupSelect");
            eventManager.Subscribe(OnGroupsChanged, "Group");
        }

        public void Stop()
        {
            IEventManager eventManager = Context.GetService(typeof(IEventManager)) as IEventManager;
            if (eventManager == null) return;
            eventManager.Unsubscribe(OnMachineTriggeredGroupSelect, "MachineGroupSelect");
            eventManager.Unsubscribe(OnGroupsChanged, "Group");
        }

        #endregion

        #region IConfigurable

        /// <summary>
        /// Returns configuration information containing an array of GroupSelectInfo's
        /// for all the groups currently known to the service.
        /// </summary>
        public IDictionary Configuration
        {
            get
            {
                // Lists every group the group manager knows, including groups never configured,
                // which are reported as disabled.
                GroupSelectInfo[] groups =  GetInfo();
                Hashtable configuration = new Hashtable();
                configuration.Add(SETTINGS_PROPERTY, groups);
                return configuration;
            }

            // Configures the GroupSelectInfo from the Hashtables expected values
            set
            {
                GroupSelectInfo[] groups = null;
                // A missing key or a value of another type is treated as an empty array, which
                // changes nothing.
                if (value.Contains(SETTINGS_PROPERTY))
                {
                    groups = value[SETTINGS_PROPERTY] as GroupSelectInfo[];
                }

                if (groups == null) groups = new GroupSelectInfo[0];

                lock (this)
                {
                    // Entries are merged: flags of groups not in the array are kept, not cleared.
                    foreach (GroupSelectInfo group in groups)
                    {
                        _groupsToEnabled[group.GroupID] = group.Enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the localised name of this service.
        /// </summary>
        public string GetName(CultureInfo ci)
        {
            // The lookup picks its language from the calling thread's UI culture, and that culture
            // change stays on the thread afterwards.
            Thread.CurrentThread.CurrentUICulture = ci;
            return GARMETEC.LocalisationServices.GlobalResourceManager.GetString("MachineGroupSelectManager", false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the event that informs the service the machine has been locked and an event
        /// relating to a group select has been issued from the node.
        /// </summary>
        private void OnMachineTriggeredGroupSelect(IEvent e)
        {
            // Events of other types on this channel are ignored.
            MachineGroupSelectEvent evt = e as MachineGroupSelectEvent;
            if (evt == null) return;

            // Only nodes of enabled groups are used, and DownloadToTrigger decides whether the
            // trigger itself also gets a job.
            INode[] groupedNodes = GetNodes(evt.Groups, evt.Trigger, evt.DownloadToTrigger);
            // The prompts file is read afresh for each event, so edits to it take effect without a
            // restart.
            GARMETEC.Service.Api.Data.InputInfo[] jobDataInfos = GetJobDataPrompts();

            GroupSelector selector = new GroupSelector(evt.JobID, evt.Trigger, groupedNodes, evt.Username, evt.Groups, jobDataInfos, Context);
            selector.Perform();
        }

        private GARMETEC.Service.Api.Data.InputInfo[] GetJobDataPrompts()
        {
            IStorageLocation storageLocation = (IStorageLocation)Context.GetService(typeof(IStorageLocation));
            // Without a storage location, there are no dynamic prompts.
            if (storageLocation == null)
            {
                return new GARMETEC.Service.Api.Data.InputInfo[0];
            }
            string location = storageLocation.GetLocation(this);
            JobDataInputInfo[] infos = DynamicPromptProperties.Read(location);
            GARMETEC.Service.Api.Data.InputInfo[] inputInfos = new GARMETEC.Service.Api.Data.InputInfo[infos.Length];
            for (int i = 0; i < inputInfos.Length; i++)
            {
                inputInfos[i] = infos[i].InputInfo;
            }
            return inputInfos;
        }

        /// <summary>
        /// Compiles a list of nodes for the groups which have been enabled to respond to
        /// machine triggered group selects.
        /// </summary>
        private INode[] GetNodes(IGroup[] groups, INode trigger, bool includeTrigger)
        {
            List<INode> nodes = new List<INode>();
            foreach (IGroup group in groups)
            {
                if (IsEnabled(group))
                {
                    foreach (INode node in group.Nodes)
                    {
                        // Example: enabled groups {A, T} and {A, B}, trigger T and includeTrigger
                        // false: T is skipped, A is added once and B is added, giving [A, B] if
                        // both expose SelectJob.
                        if (node != trigger || includeTrigger)
                        {
                            // Nodes without a SelectJob verb are never included, and a node that
                            // belongs to several groups appears only once.
                            if (!nodes.Contains(node) && node.Verbs.Get("SelectJob") != null)
                            {
                                nodes.Add(node);
                            }
                        }
                    }
                }
            }

            return nodes.ToArray();
        }

        /// <summary>
        /// Handles the event that the groups have changed. Removing any out of date group
        /// information to ensure local data is up to date.
        /// </summary>
        private void OnGroupsChanged(IEvent e)
        {
            GroupEvent evt = e as GroupEvent;
            if (evt == null) return;

            // Other change hints leave the flags untouched.
            if (evt.Hint == GroupEvent.ChangeHint.GROUP_DELETE)
            {
                lock (this)
                {
                    // Remove the group from the cached list if it has been deleted.
                    _groupsToEnabled.Remove(evt.Group.ID);
                }
            }
        }

        /// <summary>
        /// Compiles an array of group selection info, describing all the basic information
        /// for all the groups currently known to the service.
        /// </summary>
        private GroupSelectInfo[] GetInfo()
        {
            List<GroupSelectInfo> groupInfoList = new List<GroupSelectInfo>();
            // A null group list yields an empty array.
            IGroup[] groups = Context.GroupManager.Groups;
            if (groups != null)
            {
                foreach (IGroup group in Context.GroupManager.Groups)
                {
                    groupInfoList.Add(new GroupSelectInfo(group, IsEnabled(group)));
                }
            }

            return groupInfoList.ToArray();
        }

        private MachineGroupSelectManagerContext Context
        {
            get
            {
                // Thrown until Initialize has created the context.
                if (_context == null)
                {
                    string msg = String.Format(Resources.Error_Not_Initialised, "Context");
                    throw new InvalidOperationException(msg);
                }
                return _context;
            }
        }

        #endregion
    
        public MachineGroupSelectManager()
		{
		}

		#region Private Data

        /// <summary>
        /// Keyed by group Guid with boxed bool values; every read and write of it happens under
        /// lock(this).
        /// </summary>
        private IDictionary _groupsToEnabled = new Hashtable();

        private MachineGroupSelectManagerContext _context = null;

        /// <summary>
        /// The key under which Configuration stores and expects the GroupSelectInfo array.
        /// </summary>
        private const string SETTINGS_PROPERTY = "MachineTriggeredGroupSelect";
        #endregion
	}

    /// <summary>
    /// Holds one group's enabled flag in serializable form; the parameterless constructor and
    /// public setters let a serializer rebuild it.
    /// </summary>
    [Serializable]
    public class GroupSelectInfo
    {
        public GroupSelectInfo(IGroup group, bool enabled)
        {
            _groupID = group.ID;
            _enabled = enabled;
        }

        public GroupSelectInfo()
        {
        }

        public Guid GroupID
        {
            set
            {
                _groupID = value;
            }
            get
            {
                return _groupID;
            }
        }

        public bool Enabled
        {
            set
            {
                _enabled = value;
            }
            get
            {
                return _enabled;
            }
        }

        private bool _enabled;
        private Guid _groupID;
    }
}
