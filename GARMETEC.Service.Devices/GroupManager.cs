/*
 * Holds the set of groups as a process-wide instance. Groups are described by GroupInfo records
 * written through Configuration and rebuilt from them by Start, which looks up member nodes
 * through the Node Manager service. Create, Remove and LookUp edit and search the live list under
 * its lock, and each addition or removal made through them is published as a GroupEvent. Reading
 * Configuration turns the live groups back into GroupInfo records.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;


namespace GARMETEC.Service.Devices
{
    internal class GroupManager :
        BasicManager<IGroup>,
        IGroupManager, IPublisher, IConfigurable, IXmlSerializerTypeProvider, ISystemServiceController, ISystemService, IDisposable
    {
        const string SETTINGS_PROPERTY = "Groups";      
        /// <summary>
        /// Set by every constructor call, so a later construction replaces the instance that
        /// Instance returns; Reset clears it so the next Instance read creates a new one.
        /// </summary>
        static GroupManager _instance = null;
        /// <summary>
        /// ArrayList of Group objects; every edit and snapshot outside Start and Dispose locks on
        /// it.
        /// </summary>
        ArrayList _groupList = new ArrayList();
        /// <summary>
        /// Null until Configuration is set; after that it is never null, and it is an empty array
        /// when the setting is missing or not a GroupInfo array.
        /// </summary>
        GroupInfo[] _infos = null;
        bool _disposed = false;

        public GroupManager()
        {
            _instance = this;
        }

        public static GroupManager Instance 
        {
            get
            {
                if (_instance==null) _instance = new GroupManager();
                return _instance;
            }
        }

        internal static void Reset()
        {
            _instance = null;
        }

        #region IDisposable Members

        /// <summary>
        /// Only the first call disposes the groups; they stay in the list.
        /// </summary>
        public void Dispose()
        {
            if (_disposed == true)
                return;

            _disposed = true;

            foreach (Group grp in _groupList)
                grp.Dispose();
        }

        #endregion

        #region IConfigurable Members

        public IDictionary Configuration
        {
            get
            {
                // This is a new snapshot on each read; changes to it do not reach the live groups.
                // The groups are read from Groups, a copy taken under the list lock, so a group
                // created or removed meanwhile cannot break the enumeration.
                List<GroupInfo> list = new List<GroupInfo>();
                foreach (Group grp in Groups )
                        list.Add(grp.GetInfo());

                Hashtable ht = new Hashtable();
                ht[SETTINGS_PROPERTY] = list.ToArray();
                return ht;
            }
            set
            {
                _infos = null;
                // Example: a dictionary without Groups, or with Groups holding another type,
                // leaves an empty array, so the next Start ends with no groups.
                if (value.Contains(SETTINGS_PROPERTY) == true)
                    _infos = value[SETTINGS_PROPERTY] as GroupInfo[];

                if (_infos==null)
                    _infos = new GroupInfo[0];
            }
        }

        #endregion

        #region ISystemService members

        int ISystemService.Priority { get { return 0; } }
        string ISystemService.Name { get { return "Group Manager"; } }

        /// <summary>
        /// Every existing group is disposed and dropped first, even when there is no configuration
        /// to rebuild from. Groups made here are added straight to the list without Created events,
        /// and node IDs the Node Manager cannot find are skipped.
        /// </summary>
        public void Start()
        {
            foreach (Group grp in _groupList)
                grp.Dispose();
            _groupList.Clear();

            if (_infos == null)
                return;

            INodeManager manager = Context.SystemServiceContainer.GetService("Node Manager") as INodeManager;
            foreach (GroupInfo grpinfo in _infos)
            {
                Group grp = new Group(grpinfo, Context);
                foreach (System.Guid nodeID in grpinfo.Nodes)
                {
                    INode node = manager.LookUp(nodeID);
                    if (node != null)
                        grp.Add(node);
                }
                _groupList.Add(grp);
            }
        }

        public void Stop()
        {
        }

        #endregion

        #region IXmlSerializerTypeProvider Members

        /// <summary>
        /// Reports GroupInfo[] as the type that serialising the Groups setting needs.
        /// </summary>
        public IEnumerable<Type> Types
        {
            get
            {
                return new Type[] { typeof(GroupInfo[]) };
            }
        }

        #endregion

        #region IGroupManager Members

        /// <summary>
        /// Returns a copy taken under the lock; later list changes do not affect it.
        /// </summary>
        public IGroup[] Groups
        {
            get
            {
                IGroup[] groups = null;
                lock (_groupList)
                    groups = _groupList.ToArray(typeof(IGroup)) as IGroup[];

                return groups;
            }
        }

        public IGroup Create(string description)
        {
            if (description == null)
                throw new ArgumentNullException("description");

            // Names must be unique. The check is exact and case-sensitive. The check and the add
            // hold the list lock together, so two groups of one name cannot both be added (the
            // Created event is only queued meanwhile).
            IGroup group;
            lock (_groupList)
            {
                if (LookUp(description) != null)
                    throw new CoreLocalisedException(
                        RemotableResourceManager.Instance,
                        "Error_Name_InUse",
                        description);

                group = new Group(
                                    description,
                                    Guid.NewGuid(),
                                    base.Context);

                AddGroup(group);
            }
            return group;
        }

        /// <summary>
        /// Returns false and publishes nothing for null or for a group already in the list; only a
        /// new addition raises Created.
        /// </summary>
        private bool AddGroup(IGroup group)
        {
            if (group == null)
                return false;

            lock (_groupList)
            {
                if (_groupList.Contains(group) == true)
                    return false;

                _groupList.Add(group);
            }

            GroupEvent groupEvent = new GroupEvent(
                                        RemotableResourceManager.Instance,
                                        this,
                                        GroupEvent.ChangeHint.Created,
                                        group);

            // Publishing happens outside this method's list lock (Create still holds its own while
            // the event is queued), so handlers can call back into the manager.
            Context.Events.Publish(groupEvent);

            return true;
        }

        /// <summary>
        /// Subscribers get the Removed event before the group is disposed; a group not in the list
        /// returns false without an event.
        /// </summary>
        public bool Remove(IGroup group)
        {
            if (group == null)
                throw new ArgumentNullException("IGroup group");

            GroupEvent groupEvent = null;
            lock (_groupList)
            {
                if (_groupList.Contains(group) == false)
                    return false;
                _groupList.Remove(group);
            }

            groupEvent = new GroupEvent(
                                    RemotableResourceManager.Instance,
                                    this,
                                    GroupEvent.ChangeHint.Removed,
                                    group);

            Context.Events.Publish(groupEvent);

            IDisposable disp  = group as IDisposable;
            if (disp!=null) disp.Dispose();

            return true;
        }

        /// <summary>
        /// Returns the first group whose name equals name exactly, or null when none does.
        /// </summary>
        public IGroup LookUp(string name)
        {
            lock (_groupList)
            {
                foreach (IGroup group in _groupList )
                    if (group.Name == name)
                        return group;
            }

            return null;
        }

        #endregion
        #region IBasicManager<IGroup> Members

        public override int Count
        {
            get 
            {
                int count = 0;
                lock (_groupList)
                    count = _groupList.Count;
                return count;
            }
        }

        /// <summary>
        /// The same snapshot as Groups.
        /// </summary>
        public override IGroup[] Instances
        {
            get 
            {
                IGroup[] grps = null;
                lock (_groupList)
                    grps = _groupList.ToArray(typeof(IGroup)) as IGroup[];
                return grps;
            }
        }

        #endregion
        #region IPublisher Members

        /// <summary>
        /// Returns the localised Network string for the given culture as this publisher's name.
        /// </summary>
        public string GetName(CultureInfo ci)
        {
            return GARMETEC.LocalisationServices.GlobalResourceManager.GetString(ci, "Network");
        }

        #endregion
    }
}
