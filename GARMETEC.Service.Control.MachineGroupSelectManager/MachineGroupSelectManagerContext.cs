/*
 * Extends PlugInManagerContext with two lazily resolved services, the group manager and the
 * machine group select manager, each looked up by its registered service name in the system
 * service container. Each lookup is cached in a field once it first succeeds. If the name resolves
 * to null, an InvalidOperationException is thrown, and because the field stays null, the lookup is
 * retried on the next access.
 */
using System;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Exceptions;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Control;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Control.MachineGroupSelectManager.Properties;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
    public class MachineGroupSelectManagerContext : PlugInManagerContext
    {
        #region Constructors
        public MachineGroupSelectManagerContext(IServiceProvider sp, string feature)
            : base(sp, feature)
        {
        }

        public MachineGroupSelectManagerContext(string feature)
            : base(feature)
        {
        }
        #endregion

        #region Properties
        public IGroupManager GroupManager
        {
            get
            {
                if (_groupManager == null)
                {
                    // The cast throws InvalidCastException if the service registered under this
                    // name does not implement IGroupManager.
                    _groupManager = (IGroupManager)SystemServiceContainer.GetService("Group Manager");
                    if (_groupManager == null)
                    {
                        string msg = String.Format(Resources.Error_Not_Initialised, "IGroupManager");
                        throw new InvalidOperationException(msg);
                    }
                }
                return _groupManager;
            }
        }

        public IMachineGroupSelectManager MachineGroupSelectManager
        {
            get
            {
                if (_machineGroupSelectManager == null)
                {
                    // The name matches the one MachineGroupSelectManager reports as its
                    // ISystemService.Name, and GroupSelector passes the result as the source of
                    // the events it publishes.
                    _machineGroupSelectManager = (IMachineGroupSelectManager)SystemServiceContainer.GetService("Machine Group Select Manager");
                    if (_machineGroupSelectManager == null)
                    {
                        string msg = String.Format(Resources.Error_Not_Initialised, "IMachineGroupSelectManager");
                        throw new InvalidOperationException(msg);
                    }
                }
                return _machineGroupSelectManager;
            }
        }
        #endregion

        #region Fields
        private IGroupManager _groupManager;
        private IMachineGroupSelectManager _machineGroupSelectManager;
        #endregion
    }
}
