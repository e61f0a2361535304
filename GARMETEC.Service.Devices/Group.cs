/*
 * Keeps a group's membership in step with the network. On construction it subscribes through the
 * context's event manager to Network events from NodeManager, and it removes a member node when a
 * NetworkChangedEvent with the Removed hint names it. Renames are published as a GroupEvent before
 * the base class handles them, and Dispose unsubscribes.
 */
using System;

using GARMETEC.Service.Core.General;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

using GARMETEC.NGC.Interfaces.Utilities;

namespace GARMETEC.Service.Devices
{
    #region Groups

    internal class Group : GroupBase
    {
        public Group(string description, Guid id, PlugInManagerContext context)
            : base(description, id)
        {
            Context = context;
            Init();
        }
        public Group(GroupInfo gi, PlugInManagerContext context)
            : base(gi)
        {
            Context = context;
            Init();
        }
        #region Protected Methods
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // A fresh delegate over the same instance and method is equal to the one
                    // passed to Subscribe in Init.
                    IEventManager eventManager = Context.GetService(typeof(IEventManager)) as IEventManager;
                    if (eventManager != null)
                        eventManager.Unsubscribe(new EventDelegate(OnNetworkEvent),
                            "Network",
                            NodeManager.Instance);
                }
            }
            finally
            {
                // Runs even if unsubscribing throws.
                base.Dispose(disposing);
            }
        }
        protected override void OnNameChanged(string oldName, string name)
        {
            Context.Events.Publish(new GroupEvent(RemotableResourceManager.Instance,
                                                GroupManager.Instance,
                                                GroupEvent.ChangeHint.Renamed,
                                                this));
            base.OnNameChanged(oldName, name);
        }
        #endregion
        #region Private Methods
        private void Init()
        {
            IEventManager eventManager = Context.GetService(typeof(IEventManager)) as IEventManager;
            if (eventManager != null)
                eventManager.Subscribe(new EventDelegate(OnNetworkEvent), 
                    "Network",
                    NodeManager.Instance);
        }
        private void OnNetworkEvent(IEvent e)
        {
            NetworkChangedEvent nce = e as NetworkChangedEvent;
            if(nce == null)
                return;

            // Added or changed nodes leave membership as it is.
            if(nce.Hint != NetworkChangedEvent.ChangeHint.Removed)
                return;

            bool isMember;
            // Membership is checked under the list lock, but Remove is called after that lock is
            // released.
            lock(_nodeList)
                isMember = _nodeList.Contains(nce.Node);

            if(isMember)
                Remove(nce.Node);
        }
        #endregion
    }
    #endregion
}
